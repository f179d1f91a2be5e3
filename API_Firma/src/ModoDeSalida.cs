using System;
using System.IO;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// Where the output goes: the input's name plus suffix, in folder (null: the input's folder).
    /// </summary>
    public class ModoDeSalida
    {
        public String folder;
        public String suffix = "_signed";

        /// <summary>
        /// The output path, or null when the file name is empty or the folder does not exist.
        /// </summary>
        public String getPathSalida(String fileName, SignConfig sign)
        {
            if (Utils.isEmpty(fileName))
            {
                return null;
            }
            String dir = folder ?? Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!Directory.Exists(dir))
            {
                return null;
            }
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(fileName) + suffix + Path.GetExtension(fileName));
        }
    }
}
