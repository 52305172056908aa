/*
 * Stores each record type in its own collection of one LiteDB file under the common application
 * data folder, opening the database afresh for every call. Store.Use serialises access twice: a
 * monitor for the threads of this process and a byte-range lock on a side file for other
 * processes, taken in that order and released in reverse. Model<T> turns FindById, FindAll, Delete
 * and Save into single Store.Use calls on the collection named after T, so each call is its own
 * open, operation and close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LiteDB;

namespace DB.Model
{
    static class Store
    {
        static readonly string s_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "accesskey", "accesskey.db");
        static readonly object s_lock = new object();

        /// <summary>
        /// One access at a time: the lock object within this process, a lock on accesskey.db.lock between
        /// processes (the service and the tools that read its records).
        /// </summary>
        public static TResult Use<TResult>(Func<LiteDatabase, TResult> action)
        {
            lock (s_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s_path));
                using (var lockFile = new FileStream(s_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // FileStream.Lock throws IOException while another process holds byte 0, so
                    // this loop polls every 10 ms with no time limit.
                    while (true)
                    {
                        try
                        {
                            lockFile.Lock(0, 1);
                            break;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    try
                    {
                        // The database is opened in direct mode and disposed while the file lock
                        // is still held, so the next process finds it closed. The action must not
                        // call Store.Use again, because the nested call would open a second handle
                        // and keep waiting on the byte this call holds.
                        using (var db = new LiteDatabase("Filename=" + s_path + ";Connection=direct"))
                            return action(db);
                    }
                    finally
                    {
                        lockFile.Unlock(0, 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A record kept in the local database (accesskey.db in the config folder), one collection per type.
    /// </summary>
    public abstract class Model<T> where T : Model<T>
    {
        static TResult Use<TResult>(Func<ILiteCollection<T>, TResult> action)
        {
            // The collection name is the bare type name, so Credential records live in the
            // "Credential" collection.
            return Store.Use(db => action(db.GetCollection<T>(typeof(T).Name)));
        }

        public static T FindById(BsonValue id)
        {
            // A null or BSON-null id returns null without opening the database.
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
            // Upsert inserts a new record or replaces the one with the same [BsonId] value.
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
        /// <summary>
        /// Numeric values such as Retries and MaxAttempts are kept as strings and parsed with
        /// int.Parse by the commands that use them.
        /// </summary>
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
        /// <summary>
        /// BsonId(false) turns off id generation, so each log needs its ID set before Save; if two
        /// logs are saved with the same ID, only the later one is kept.
        /// </summary>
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
