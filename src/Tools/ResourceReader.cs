/*
 * Reads a resource embedded in the executing assembly and returns its whole text, decoded with
 * Encoding.Unicode (UTF-16).
 */
using System;
using System.Text;
using System.Reflection;
using System.IO;

namespace Dalrarel.Tools
{
    class ResourceReader
    {
        internal ResourceReader()
        {
        }

        internal static string ReadString(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                try
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.Unicode))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    // Any failure is rethrown as a plain Exception carrying the resource name and
                    // the original error text. That includes a name with no matching resource,
                    // because the null stream makes StreamReader throw.
                    throw new Exception("Error retrieving from Resources." + resourceName + "'\r\n" + e.ToString());
                }
            }
        }

        internal static MemoryStream ReadResource(string resourceName)
        {
            return null;
        }
    }
}
