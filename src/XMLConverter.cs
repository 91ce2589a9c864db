using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Data;


namespace SelvoLix
{
    public class XMLConverter
    {

        /// <summary>
        /// Null input returns a new default instance, so T needs a public parameterless
        /// constructor.
        /// </summary>
        public static T FromXml<T>(string Xml)
        {
            if (Xml == null)
                return (T)Activator.CreateInstance(typeof(T));

            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (var sr = new StringReader(Xml))
            {
                // DTDs are refused and external resources are not resolved while parsing.
                using (var xtr = new XmlTextReader(sr) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                {
                    return (T)serializer.Deserialize(xtr);
                }
            }
        }

            /// <summary>
            /// Gets Xml of a class/object
            /// </summary>
            /// <param name="Obj">Instance of Class to convert to Xml string</param>
            /// <param name="ObjType">GetType of the object, or typeof of its class</param>
            /// <returns></returns>
            public static string ToXml(object Obj, Type ObjType)
            {
                XmlSerializer ser = new XmlSerializer(ObjType);
                MemoryStream ms = new MemoryStream();
                XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.UTF8)
                {
                    Namespaces = true
                };
                ser.Serialize(xtw, Obj);
                xtw.Close();
                ms.Close();
                // GetBuffer can hold unused bytes past the data, and UTF-8 output starts with a
                // byte-order mark; the two trims below remove both.
                string retVal = Encoding.UTF8.GetString(ms.GetBuffer());
                // Trimming up to the first "<" removes the BOM character.
                retVal = retVal.Substring(retVal.IndexOf('<'));
                // Anything after the last ">" is cut off, including trailing zero characters from
                // the buffer.
                retVal = retVal.Substring(0, retVal.LastIndexOf('>') + 1);
                return retVal;
            }

            /// <summary>
            /// Creates XML document from datatable. This way XSL can also be used to transform XML data to desired format.
            /// </summary>
            /// <param name="dt">Datatable</param>
            /// <returns>Returns complete XML document</returns>
            public static XmlDocument GetXml(DataTable dt)
            {
                StringWriter myStringWriter = new StringWriter();

                // WriteXml needs a table name, so an unnamed table gets one; this changes the
                // caller's table.
                if (dt.TableName.Equals(string.Empty))
                    dt.TableName = "Table1";

                if (dt.Namespace.Equals(string.Empty))
                    dt.Namespace = "Table";

                // Writes data only, without a schema.
                dt.WriteXml(myStringWriter);
                myStringWriter.Close();
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(myStringWriter.ToString());

                return xd;
            }
  
    }
}
