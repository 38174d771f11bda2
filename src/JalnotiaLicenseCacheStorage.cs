/*
 * Persists the last license decision as DataContract JSON, encrypted with Windows DPAPI under the
 * current user scope, in a file in the account folder. Save, Load and Clear share one lock, so
 * within this process a read never sees a half-written file. A null cache passed to Save deletes
 * the file. Any load failure also deletes it and returns null, which callers treat as not
 * licensed.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace JALNOTIA
{
    /// <summary>
    /// Stores the last license decision received from the JALNOTIA server,
    /// encrypted for the current Windows user.
    /// </summary>
    internal static class JalnotiaLicenseCacheStorage
    {
        /// <summary>
        /// File name inside the folder returned by JalnotiaAuthStorage.GetAccountFolder; that
        /// folder is resolved again on every call.
        /// </summary>
        private const string CacheFileName = "license.cache";
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing it makes existing cache
        /// files undecryptable, and Load then deletes them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JALNOTIA.License.Cache.v1");
        private static readonly object SyncRoot = new object();

        public static void Save(JalnotiaLicenseCache cache)
        {
            if (cache == null)
            {
                Clear();
                return;
            }

            lock (SyncRoot)
            {
                var folder = JalnotiaAuthStorage.GetAccountFolder();
                var path = Path.Combine(folder, CacheFileName);

                var serializer = new DataContractJsonSerializer(typeof(JalnotiaLicenseCache));
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, cache);
                    var json = stream.ToArray();
                    // CurrentUser scope ties the ciphertext to this Windows account, so another
                    // user profile cannot decrypt the file.
                    var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(path, encrypted);
                }
            }
        }

        public static JalnotiaLicenseCache Load()
        {
            lock (SyncRoot)
            {
                var path = Path.Combine(JalnotiaAuthStorage.GetAccountFolder(), CacheFileName);
                if (!File.Exists(path))
                    return null;

                try
                {
                    var encrypted = File.ReadAllBytes(path);
                    var json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);

                    var serializer = new DataContractJsonSerializer(typeof(JalnotiaLicenseCache));
                    using (var stream = new MemoryStream(json))
                    {
                        return serializer.ReadObject(stream) as JalnotiaLicenseCache;
                    }
                }
                catch
                {
                    // Corrupted or copied from another profile: remove it and force online validation.
                    ClearUnsafe();
                    return null;
                }
            }
        }

        public static void Clear()
        {
            lock (SyncRoot)
                ClearUnsafe();
        }

        /// <summary>
        /// The caller must hold SyncRoot; deletion errors are ignored so that clearing never
        /// throws.
        /// </summary>
        private static void ClearUnsafe()
        {
            try
            {
                var path = Path.Combine(JalnotiaAuthStorage.GetAccountFolder(), CacheFileName);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
