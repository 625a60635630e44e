using System;
using System.IO;
using System.Linq.Expressions;
using System.Text;
using System.Xml.Serialization;

namespace WELNEVEL.SystemEx.Extension.ObjectExtensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Throws ArgumentNullException named after the member that the expression reads, as in x.ThrowIfNull(() => x).
        /// </summary>
        public static void ThrowIfNull<T>(this T value, Expression<Func<T>> argument)
        {
            if (value == null)
            {
                throw new ArgumentNullException(((MemberExpression)argument.Body).Member.Name);
            }
        }

        /// <summary>
        /// Serializes the object as its own runtime type, so T may be an interface or a base class.
        /// </summary>
        public static string SeralizeObjectToXML<T>(this T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Writes the text with Encoding.Default and no preamble.
        /// </summary>
        public static void WriteToFile(this string text, string fileName)
        {
            File.WriteAllBytes(fileName, Encoding.Default.GetBytes(text));
        }

        public static byte[] ReadAllBytes(this Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
