/*
 * Checks that the compiled ServiceManager descriptor matches the one embedded in the shipped
 * ServiceManagerReflection.cs. It pulls the base64 string literals out of that source text and
 * compares both as parsed FileDescriptorProto.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Google.Protobuf.Reflection;
using Xunit;

namespace Tests
{
    public class ServiceManagerContractTests
    {
        [Fact]
        public void ProtoYieldsTheShippedDescriptor()
        {
            string shipped = File.ReadAllText(Path.Combine(Stands.Root, "ServiceManagerGRPC", "ServiceManagerReflection.cs"));
            // The lazy match takes the string.Concat argument list up to the first "));" after it.
            string chunks = Regex.Match(shipped, @"string\.Concat\((.*?)\)\);", RegexOptions.Singleline).Groups[1].Value;
            string base64 = string.Concat(Regex.Matches(chunks, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value));
            var expected = FileDescriptorProto.Parser.ParseFrom(Convert.FromBase64String(base64));
            var actual = FileDescriptorProto.Parser.ParseFrom(ServiceManagerGRPC.ServiceManagerReflection.Descriptor.SerializedData);
            // JSON names are cleared only on the compiled side, so they play no part in the
            // comparison.
            foreach (var field in actual.MessageType.SelectMany(m => m.Field)) field.ClearJsonName();
            Assert.Equal(expected, actual);
        }
    }
}
