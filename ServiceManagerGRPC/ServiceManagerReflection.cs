#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ServiceManagerGRPC {

  /// <summary>Holder for reflection information generated from Protos/service_manager.proto</summary>
  public static partial class ServiceManagerReflection {
    #region Descriptor
    /// <summary>File descriptor for Protos/service_manager.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property makes the CLR run the static constructor first, so callers never see
      // the field before it has been assigned.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only by the static constructor and never changed afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, before the first access to any static member of this class. If decoding or
    /// building the descriptor throws, the CLR wraps the error in a TypeInitializationException,
    /// and every later access to this type fails the same way for the rest of the process.
    /// </summary>
    static ServiceManagerReflection() {
      // The chunks are joined into one base64 string before decoding, so only the joined text has
      // to be valid base64. If any chunk is altered so that the joined text is no longer valid
      // base64, FromBase64String throws FormatException. The decoded bytes must stay a serialized
      // descriptor that matches the type table passed below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChxQcm90b3Mvc2VydmljZV9tYW5hZ2VyLnByb3RvEhJTZXJ2aWNlTWFuYWdl",
            "ckdSUEMiOAoORGV2TW9kZVJlcXVlc3QSFQoNU2VydmVyQWRkcmVzcxgBIAEo",
            "CRIPCgdPZmZsaW5lGAIgASgJIjIKDlN0YXR1c1Jlc3BvbnNlEg8KB3N1Y2Nl",
            "c3MYASABKAgSDwoHbWVzc2FnZRgCIAEoCSI4ChREcml2ZXJTdGF0dXNSZXNw",
            "b25zZRIPCgdzdWNjZXNzGAEgASgIEg8KB21lc3NhZ2UYAiABKAkiNwoTQ3Jl",
            "YXRlQXBwSURSZXNwb25zZRIPCgdzdWNjZXNzGAEgASgIEg8KB21lc3NhZ2UY",
            "AiABKAkiPAoYVXBkYXRlRGV2aWNlSW5mb1Jlc3BvbnNlEg8KB3N1Y2Nlc3MY",
            "ASABKAgSDwoHbWVzc2FnZRgCIAEoCSIOCgxFbXB0eVJlcXVlc3QiOQoQRW5h",
            "YmxlT0JSUmVxdWVzdBITCgthY2Nlc3NUb2tlbhgBIAEoCRIQCgh1c2VybmFt",
            "ZRgCIAEoCSI1ChFFbmFibGVPQlJSZXNwb25zZRIPCgdzdWNjZXNzGAEgASgI",
            "Eg8KB21lc3NhZ2UYAiABKAkiNgoSRGlzYWJsZU9CUlJlc3BvbnNlEg8KB3N1",
            "Y2Nlc3MYASABKAgSDwoHbWVzc2FnZRgCIAEoCSJCCgdPQlJEYXRhEhAKCE9C",
            "UlRva2VuGAEgASgJEhAKCFVzZXJOYW1lGAIgASgJEhMKC0FjdGl2YXRlZEF0",
            "GAMgASgJIkkKBkRldmljZRIQCghEZXZpY2VJRBgBIAEoCRINCgVNb2RlbBgC",
            "IAEoCRIMCgROYW1lGAMgASgJEhAKCFBhaXJlZEF0GAQgASgJIjUKC0RldlNl",
            "dHRpbmdzEhUKDVNlcnZlckFkZHJlc3MYASABKAkSDwoHT2ZmbGluZRgCIAEo",
            "CSLiAQoOQ29uZmlnUmVzcG9uc2USDQoFVG9rZW4YASABKAkSDQoFQXBwSUQY",
            "AiABKAkSMAoMUGFpcmVkRGV2aWNlGAMgASgLMhouU2VydmljZU1hbmFnZXJH",
            "UlBDLkRldmljZRIoCgNPQlIYBCABKAsyGy5TZXJ2aWNlTWFuYWdlckdSUEMu",
            "T0JSRGF0YRIXCg9Jc0RyaXZlckVuYWJsZWQYBSABKAgSLAoDRGV2GAYgASgL",
            "Mh8uU2VydmljZU1hbmFnZXJHUlBDLkRldlNldHRpbmdzEg8KB1NraXBTU0wY",
            "ByABKAgy2QUKDlNlcnZpY2VNYW5hZ2VyElsKDURpc2FibGVEcml2ZXISIC5T",
            "ZXJ2aWNlTWFuYWdlckdSUEMuRW1wdHlSZXF1ZXN0GiguU2VydmljZU1hbmFn",
            "ZXJHUlBDLkRyaXZlclN0YXR1c1Jlc3BvbnNlEloKDEVuYWJsZURyaXZlchIg",
            "LlNlcnZpY2VNYW5hZ2VyR1JQQy5FbXB0eVJlcXVlc3QaKC5TZXJ2aWNlTWFu",
            "YWdlckdSUEMuRHJpdmVyU3RhdHVzUmVzcG9uc2USXAoQVXBkYXRlRGV2aWNl",
            "SW5mbxIaLlNlcnZpY2VNYW5hZ2VyR1JQQy5EZXZpY2UaLC5TZXJ2aWNlTWFu",
            "YWdlckdSUEMuVXBkYXRlRGV2aWNlSW5mb1Jlc3BvbnNlElEKCUdldENvbmZp",
            "ZxIgLlNlcnZpY2VNYW5hZ2VyR1JQQy5FbXB0eVJlcXVlc3QaIi5TZXJ2aWNl",
            "TWFuYWdlckdSUEMuQ29uZmlnUmVzcG9uc2USWAoJRW5hYmxlT0JSEiQuU2Vy",
            "dmljZU1hbmFnZXJHUlBDLkVuYWJsZU9CUlJlcXVlc3QaJS5TZXJ2aWNlTWFu",
            "YWdlckdSUEMuRW5hYmxlT0JSUmVzcG9uc2USVgoKRGlzYWJsZU9CUhIgLlNl",
            "cnZpY2VNYW5hZ2VyR1JQQy5FbXB0eVJlcXVlc3QaJi5TZXJ2aWNlTWFuYWdl",
            "ckdSUEMuRGlzYWJsZU9CUlJlc3BvbnNlElQKClNldERldk1vZGUSIi5TZXJ2",
            "aWNlTWFuYWdlckdSUEMuRGV2TW9kZVJlcXVlc3QaIi5TZXJ2aWNlTWFuYWdl",
            "ckdSUEMuU3RhdHVzUmVzcG9uc2USVQoNVG9nZ2xlU2tpcFNTTBIgLlNlcnZp",
            "Y2VNYW5hZ2VyR1JQQy5FbXB0eVJlcXVlc3QaIi5TZXJ2aWNlTWFuYWdlckdS",
            "UEMuQ29uZmlnUmVzcG9uc2ViBnByb3RvMw=="));
      // The empty array declares that this descriptor depends on no other proto files. Each inner
      // GeneratedClrTypeInfo pairs a message class with its static Parser and its C# property
      // names in field order. Entries are matched to the descriptor's messages by position, so
      // adding or reordering a message here without regenerating the blob misaligns them. The
      // outer entry passes null for enums and extensions. EmptyRequest passes null instead of a
      // name list because it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DevModeRequest), global::ServiceManagerGRPC.DevModeRequest.Parser, new[]{ "ServerAddress", "Offline" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.StatusResponse), global::ServiceManagerGRPC.StatusResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DriverStatusResponse), global::ServiceManagerGRPC.DriverStatusResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.CreateAppIDResponse), global::ServiceManagerGRPC.CreateAppIDResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.UpdateDeviceInfoResponse), global::ServiceManagerGRPC.UpdateDeviceInfoResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.EmptyRequest), global::ServiceManagerGRPC.EmptyRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.EnableOBRRequest), global::ServiceManagerGRPC.EnableOBRRequest.Parser, new[]{ "AccessToken", "Username" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.EnableOBRResponse), global::ServiceManagerGRPC.EnableOBRResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DisableOBRResponse), global::ServiceManagerGRPC.DisableOBRResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.OBRData), global::ServiceManagerGRPC.OBRData.Parser, new[]{ "OBRToken", "UserName", "ActivatedAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.Device), global::ServiceManagerGRPC.Device.Parser, new[]{ "DeviceID", "Model", "Name", "PairedAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DevSettings), global::ServiceManagerGRPC.DevSettings.Parser, new[]{ "ServerAddress", "Offline" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.ConfigResponse), global::ServiceManagerGRPC.ConfigResponse.Parser, new[]{ "Token", "AppID", "PairedDevice", "OBR", "IsDriverEnabled", "Dev", "SkipSSL" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
