using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;

namespace DB.Model
{
    /// <summary>
    /// A record kept in the local database (accesskey.db in the config folder), one collection per type.
    /// </summary>
    public abstract class Model<T> where T : Model<T>
    {
        static readonly string s_connection = "Filename=" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "accesskey", "accesskey.db") + ";Connection=shared";
        static readonly object s_lock = new object();

        static TResult Use<TResult>(Func<ILiteCollection<T>, TResult> action)
        {
            lock (s_lock)
            {
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "accesskey"));
                using (var db = new LiteDatabase(s_connection))
                    return action(db.GetCollection<T>(typeof(T).Name));
            }
        }

        public static T FindById(BsonValue id)
        {
            return id == null || id.IsNull ? null : Use(c => c.FindById(id));
        }

        public static List<T> FindAll()
        {
            return Use(c => c.FindAll().ToList());
        }

        public static bool Delete(BsonValue id)
        {
            return Use(c => c.Delete(id));
        }

        public void Save()
        {
            Use(c => c.Upsert((T)this));
        }
    }

    public class Credential : Model<Credential>
    {
        [BsonId] public string Id { get; set; }
        public string CredRandom { get; set; }
        public string SignCount { get; set; }
        /// <summary>Hex of the P-256 private scalar.</summary>
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string UserId { get; set; }
        public string RPId { get; set; }
        public string Token { get; set; }
    }

    public class SecurityKey : Model<SecurityKey>
    {
        [BsonId] public string Id { get; set; }
        public string DeviceId { get; set; }
        public string CredentialId { get; set; }
        public string Retries { get; set; }
        /// <summary>Hex of LEFT(SHA-256(PIN), 16).</summary>
        public string Pin { get; set; }
        public string MaxAttempts { get; set; }
        public string ExpireTime { get; set; }
        public bool PinStatus { get; set; }
        public bool SyncRequired { get; set; }
    }

    public class RP : Model<RP>
    {
        [BsonId] public string Id { get; set; }
        public string Name { get; set; }
    }

    public class User : Model<User>
    {
        [BsonId] public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    public class OfflineLog : Model<OfflineLog>
    {
        [BsonId(false)] public int ID { get; set; }
        public string DeviceID { get; set; }
        public string CredID { get; set; }
        public string RPId { get; set; }
        public string RPName { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string UserDisplayName { get; set; }
        public string Token { get; set; }
        public string Time { get; set; }
    }
}
