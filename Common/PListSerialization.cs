using System.Text;
using Claunia.PropertyList;

namespace SMNativeLib
{
    public static class PListSerialization
    {
        /// <summary>
        /// A property list of dictionaries, strings, integers and data: binary when asked, else XML; null on failure.
        /// </summary>
        public static byte[] SerializeToBytes(object obj, bool binary)
        {
            try
            {
                NSObject root = NSObject.Wrap(obj);
                return binary ? BinaryPropertyListWriter.WriteToArray(root) : Encoding.UTF8.GetBytes(root.ToXmlPropertyList());
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
