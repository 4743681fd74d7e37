/*
 * Writes timestamped log lines at three levels through one shared logger, which goes to the
 * console until CreateInstance points it at a file.
 */
using System;
using System.IO;

namespace loggers
{
    public class loger
    {
        private static loger instance = new loger(null);
        private string path;

        private loger(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// the current logger; before CreateInstance it writes to the console.
        /// </summary>
        public static loger Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// log from now on to dir/name.run, creating dir when missing.
        /// </summary>
        public static void CreateInstance(string name, string dir)
        {
            Directory.CreateDirectory(dir);
            // Replaces the shared instance, and callers that kept the old Instance still write to
            // its old target.
            instance = new loger(Path.Combine(dir, name + ".run"));
        }

        public void Info(string msg)
        {
            Write("INFO", msg);
        }

        public void Error(string msg)
        {
            Write("ERROR", msg);
        }

        public void Debug(string msg)
        {
            Write("DEBUG", msg);
        }

        private void Write(string level, string msg)
        {
            // The timestamp is local time to the millisecond, followed by the level in brackets.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine;
            // The lock is on the type object, so it is shared by every instance and keeps lines
            // from concurrent callers from interleaving.
            lock (typeof(loger))
            {
                if (path == null)
                {
                    Console.Write(line);
                }
                else
                {
                    File.AppendAllText(path, line);
                }
            }
        }
    }
}
