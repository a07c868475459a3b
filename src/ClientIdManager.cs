using System;
using System.IO;

namespace COApp
{
    /// <summary>
    /// This machine's client id: a GUID made on the first call and kept in a file under the user's
    /// local application data, so that every later call and every later start gives the same id.
    /// </summary>
    public static class ClientIdManager
    {
        private static readonly object _lock = new object();

        private static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "COApp",
                    "clientid.txt");
            }
        }

        public static string GetClientId()
        {
            lock (_lock)
            {
                string path = FilePath;

                if (File.Exists(path))
                {
                    string saved = File.ReadAllText(path).Trim();

                    if (!string.IsNullOrWhiteSpace(saved))
                        return saved;
                }

                string clientId = Guid.NewGuid().ToString();

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, clientId);

                return clientId;
            }
        }
    }
}
