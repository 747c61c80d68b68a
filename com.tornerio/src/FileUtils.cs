/*
 * Reads a whole text file into one string in the given encoding.
 */
using System;
using System.IO;
using System.Text;

namespace com.tornerio
{
    public class FileUtils
    {
        public static string ReadStringFromFile(string path, Encoding encoding)
        {
            return File.ReadAllText(path, encoding);
        }
    }
}
