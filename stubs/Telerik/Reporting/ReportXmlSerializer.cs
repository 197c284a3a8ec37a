// Stand-in for Telerik Reporting (see README.md): reads a report template (.trdx), an XML tree
// whose elements name the classes of this stand-in and whose attributes and child elements name
// their properties. Elements and attributes the stand-in has no class or property for are skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Telerik.Reporting.XmlSerialization
{
    public partial class ReportXmlSerializer
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>The object the root element names (a Report for a template), or null.</summary>
        public object Deserialize(XmlReader reader) => Create(XElement.Load(reader));

        /// <summary>An element that names a class of this stand-in makes an object of it.</summary>
        private static object Create(XElement element)
        {
            Type type = typeof(Report).Assembly.GetTypes().FirstOrDefault(t =>
                t.Name == element.Name.LocalName && !t.IsAbstract && t.IsClass && t.Namespace != null
                && t.Namespace.StartsWith("Telerik.Reporting", StringComparison.Ordinal) && t != typeof(ReportXmlSerializer));
            if (type == null)
                return null;
            object obj = Activator.CreateInstance(type, true);
            Fill(obj, element);
            return obj;
        }

        private static void Fill(object obj, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                PropertyInfo property = obj.GetType().GetProperty(attribute.Name.LocalName, Members);
                if (property != null && property.CanWrite && TryConvert(attribute.Value, property.PropertyType, out object value))
                    property.SetValue(obj, value);
            }
            foreach (XElement child in element.Elements())
            {
                PropertyInfo property = obj.GetType().GetProperty(child.Name.LocalName, Members);
                if (property == null)
                    continue;
                Type type = property.PropertyType;
                object current = property.GetValue(obj);
                if (current is IList list)
                {
                    // A collection's element holds its items.
                    Type itemType = list.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))?.GetGenericArguments()[0] ?? typeof(object);
                    foreach (object item in child.Elements().Select(Create))
                        if (itemType.IsInstanceOfType(item))
                            list.Add(item);
                }
                else if (!child.HasElements && !child.HasAttributes)
                {
                    if (property.CanWrite && TryConvert(child.Value, type, out object value))
                        property.SetValue(obj, value);
                }
                else if (type.IsAbstract || type == typeof(object))
                {
                    // The property's element holds one element that names the value's class.
                    object value = child.Elements().Select(Create).FirstOrDefault(type.IsInstanceOfType);
                    if (value != null && property.CanWrite)
                        property.SetValue(obj, value);
                }
                else
                {
                    // The property's element is the value itself.
                    object value = current ?? Activator.CreateInstance(type, true);
                    Fill(value, child);
                    if (current == null && property.CanWrite)
                        property.SetValue(obj, value);
                }
            }
        }

        /// <summary>
        /// Text as a value of the given type. For a Type, and for an object that is given as an
        /// assembly-qualified type name (as a data source names the class that makes its data),
        /// the value is that type.
        /// </summary>
        private static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
                value = text;
            else if (type == typeof(Type))
                value = FindType(text);
            else if (type == typeof(object))
                value = (text.Contains(',') ? FindType(text) : null) ?? (object)text;
            else
            {
                TypeConverter converter = TypeDescriptor.GetConverter(type);
                if (!converter.CanConvertFrom(typeof(string)))
                    return false;
                try
                {
                    value = converter.ConvertFromInvariantString(text);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is NotSupportedException)
                {
                    return false;
                }
            }
            return value != null;
        }

        private static Type FindType(string name)
        {
            try
            {
                return Type.GetType(name, false);
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is BadImageFormatException)
            {
                return null;
            }
        }
    }
}
