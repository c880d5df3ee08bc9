using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace ALRINO.Profile
{
  /// <summary>
  /// Settings kept in an XML file: a profile element holding section elements, each holding entry
  /// elements whose text is the value. The file is read once; every SetValue saves it.
  /// </summary>
  public class Xml
  {
    string m_FileName;
    XmlDocument m_Doc = new XmlDocument();

    public Xml(string fileName)
    {
      m_FileName = fileName;
      if (File.Exists(m_FileName))
        m_Doc.Load(m_FileName);
      else
        m_Doc.AppendChild(m_Doc.CreateElement("profile"));
    }

    /// <summary>
    /// The entry's text, or the default when the file, the section or the entry is absent.
    /// </summary>
    public string GetValue(string section, string entry, string defaultValue)
    {
      XmlElement e = Find(section, entry, false);
      return e == null ? defaultValue : e.InnerText;
    }

    public int GetValue(string section, string entry, int defaultValue)
    {
      return Convert.ToInt32(GetValue(section, entry, defaultValue.ToString()));
    }

    public double GetValue(string section, string entry, double defaultValue)
    {
      return Convert.ToDouble(GetValue(section, entry, defaultValue.ToString()));
    }

    public bool GetValue(string section, string entry, bool defaultValue)
    {
      return Convert.ToBoolean(GetValue(section, entry, defaultValue.ToString()));
    }

    public void SetValue(string section, string entry, object value)
    {
      Find(section, entry, true).InnerText = value.ToString();
      m_Doc.Save(m_FileName);
    }

    XmlElement Find(string section, string entry, bool create)
    {
      XmlElement s = Child(m_Doc.DocumentElement, "section", section, create);
      return s == null ? null : Child(s, "entry", entry, create);
    }

    static XmlElement Child(XmlElement parent, string tag, string name, bool create)
    {
      foreach (XmlNode n in parent.ChildNodes)
      {
        XmlElement e = n as XmlElement;
        if (e != null && e.Name == tag && e.GetAttribute("name") == name)
          return e;
      }
      if (!create)
        return null;
      XmlElement c = parent.OwnerDocument.CreateElement(tag);
      c.SetAttribute("name", name);
      parent.AppendChild(c);
      return c;
    }
  }

  /// <summary>
  /// Position of a property in a property grid that uses PropertySorter: lower comes first.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class PropertyOrderAttribute : Attribute
  {
    public PropertyOrderAttribute(int order)
    {
      Order = order;
    }

    public int Order { get; private set; }
  }

  /// <summary>
  /// Hands a property grid the object's properties in PropertyOrder order (unmarked ones first).
  /// </summary>
  public class PropertySorter : ExpandableObjectConverter
  {
    public override bool GetPropertiesSupported(ITypeDescriptorContext context)
    {
      return true;
    }

    public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
    {
      PropertyDescriptorCollection props = TypeDescriptor.GetProperties(value, attributes);
      string[] names = props.Cast<PropertyDescriptor>()
        .OrderBy(p => { PropertyOrderAttribute a = (PropertyOrderAttribute)p.Attributes[typeof(PropertyOrderAttribute)]; return a == null ? 0 : a.Order; })
        .Select(p => p.Name).ToArray();
      return props.Sort(names);
    }
  }
}
