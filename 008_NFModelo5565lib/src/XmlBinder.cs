/*
 * Fills one object's properties from XML by property name. Each SetValue call reads the text at an
 * XPath under the bound node and converts it according to the property's runtime type. The node,
 * namespace manager and target are fixed at construction, so one binder serves a series of
 * SetValue calls on the same object.
 */
using System;
using System.Reflection;
using System.Xml;

namespace NFModelo5565_lib
{
    public class XmlBinder
    {        
        private XmlNode _parent;
        private XmlNamespaceManager _nsmgr;
        private object _object;
        private Type _tipo;

        public XmlBinder(XmlNode parent, XmlNamespaceManager nsmgr, object obj)
        {
            _parent = parent;
            _nsmgr = nsmgr;
            _object = obj;
            // The type is captured once here, so every SetValue looks up properties on the
            // object's actual runtime type.
            _tipo = obj.GetType();
        }

        public void SetValue(string path, string field)
        {
            PropertyInfo p = _tipo.GetProperty(field);
            string val = Utils.getElementText(_parent, _nsmgr, path);

            // An unknown property name or empty text leaves the property untouched, so its
            // existing value survives an absent element.
            if (p != null && val != "")
            {
                string tipo = p.PropertyType.Name;
                switch (tipo)
                {
                    case "Int32":
                        int i;
                        // Non-numeric or out-of-range text writes 0 rather than keeping the
                        // previous value.
                        p.SetValue(_object, Int32.TryParse(val, out i) ? i : 0, null);
                        break;
                    case "Decimal":
                        // Read like getElementText: the layout's dot decimals in the invariant culture.
                        decimal d;
                        p.SetValue(_object, Decimal.TryParse(val, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0, null);
                        break;
                    case "DateTime":
                        DateTime date;
                        p.SetValue(_object, DateTime.TryParse(val, out date) ? date : DateTime.MinValue, null);
                        break;
                    default:
                        // Enum properties are set from the integer code in the text; non-numeric
                        // text makes int.Parse throw instead of falling back to a default.
                        if (p.PropertyType.IsEnum)
                        {
                            int v = int.Parse(val);
                            p.SetValue(_object, v, null);
                            return;
                        }
                        // Any other property type, strings included, is given the raw text.
                        p.SetValue(_object, val, null);
                        break;
                }
            }
        }
    }
}
