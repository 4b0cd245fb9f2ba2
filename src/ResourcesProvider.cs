/*
 * Gives static access to an assembly's resources. Init must be called first to set the assembly
 * and a ResourceManager for its Properties.Resources table. After that, GetResource returns a
 * named resource as bytes and GetStream returns an embedded manifest stream. Errors are logged and
 * turn into null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;

namespace InstInterface
{
    public class ResourcesProvider
    {
        private static Assembly assembly;
        private static ResourceManager manager;

        public static void Init(Assembly asm)
        {
            assembly = asm;
            manager = new ResourceManager(@"InstInterface.Properties.Resources", assembly);
        }

        public static byte[] GetResource(string name)
        {
            try
            {
                // The cast throws when the resource is not a byte array, and that case also
                // returns null.
                return (byte[])manager.GetObject(name);
            }
            catch (Exception ex)
            {
                Logger.Write("", ex);
            }
            return null;
        }

        public static Stream GetStream(string name)
        {
            try
            {
                return assembly.GetManifestResourceStream(name);
            }
            catch (Exception ex)
            {
                Logger.Write("", ex);
            }
            return null;
        }
    }
}
