using System;
using System.Collections.Generic;
using System.IO;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// The named output files of one run.
    /// </summary>
    public class IOStreams
    {
        private readonly Dictionary<String, String> paths = new Dictionary<String, String>();
        private readonly Dictionary<String, Stream> open = new Dictionary<String, Stream>();

        public void Add(String name, String path)
        {
            paths[name] = path;
        }

        public Stream Open(String name, FileMode mode)
        {
            Stream s = new FileStream(paths[name], mode);
            open[name] = s;
            return s;
        }

        /// <summary>
        /// Closes the stream and keeps its file.
        /// </summary>
        public void Close(String name)
        {
            Stream s;
            if (open.TryGetValue(name, out s))
            {
                open.Remove(name);
                Utils.tryClose(s);
            }
        }

        public void CloseAll()
        {
            foreach (String name in new List<String>(open.Keys))
            {
                Close(name);
            }
        }

        /// <summary>
        /// Closes every stream still open and deletes its file.
        /// </summary>
        public void EraseAllOpen()
        {
            foreach (String name in new List<String>(open.Keys))
            {
                Close(name);
                File.Delete(paths[name]);
            }
        }
    }
}
