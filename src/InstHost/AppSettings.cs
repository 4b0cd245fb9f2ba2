/*
 * Holds two installer settings, an uninstall flag and a default selection, and reads or writes
 * them as child elements of an XML file in the application's base directory. Instance creates one
 * shared object with default values on first access, and it reflects the file only after Load is
 * called. Load and Save log failures instead of throwing, and Save also reports them by returning
 * false.
 */
namespace InstHost {
  public class AppSettings {
    private bool uninstall;
    private string defaultSelected;
    protected static AppSettings instance;
    protected static string defaultPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, StringDecryptor.Get(413692713));

    public AppSettings() {
      Uninstall = false;
      DefaultSelected = string.Empty;
    }

    public bool Uninstall {
      get {
        return uninstall;
      }
      set {
        uninstall = value;
      }
    }

    public string DefaultSelected {
      get {
        return defaultSelected;
      }
      set {
        defaultSelected = value;
      }
    }

    public static AppSettings Instance {
      get {
        if (instance == null) {
          instance = new AppSettings();
        }
        return instance;
      }
    }

    public void Load() {
      Load(defaultPath);
    }

    public void Load(string path) {
      try {
        System.Xml.XmlDocument document = new System.Xml.XmlDocument();
        document.Load(path);
        if (document.DocumentElement != null) {
          // Only direct children of the root element are matched by name, so nested elements are
          // ignored and a repeated element overwrites the earlier one.
          foreach (System.Xml.XmlNode node in document.DocumentElement.ChildNodes) {
            if (node.Name == StringDecryptor.Get(413692730)) {
              // Text other than true or false in any letter case makes bool.Parse throw; the catch
              // keeps whatever was set before that element.
              Uninstall = bool.Parse(node.InnerText);
            }
            if (node.Name == StringDecryptor.Get(413692682)) {
              DefaultSelected = node.InnerText;
            }
          }
        }
      } catch (System.Exception ex) {
        // A missing or malformed file also lands here, leaving the defaults or the previous values
        // in place.
        InstInterface.Logger.Write(string.Empty, ex);
      }
    }

    public bool Save() {
      return Save(defaultPath);
    }

    public bool Save(string path) {
      try {
        System.Xml.XmlDocument document = new System.Xml.XmlDocument();
        document.LoadXml(StringDecryptor.Get(413692688));
        System.Xml.XmlNode node = document.CreateElement(StringDecryptor.Get(413692730));
        // Boolean ToString gives "True" or "False", which bool.Parse in Load reads back.
        node.InnerText = Uninstall.ToString();
        if (document.DocumentElement != null) {
          document.DocumentElement.AppendChild(node);
        }
        node = document.CreateElement(StringDecryptor.Get(413692682));
        node.InnerText = DefaultSelected;
        if (document.DocumentElement != null) {
          document.DocumentElement.AppendChild(node);
        }
        document.Save(path);
        return true;
      } catch (System.Exception ex) {
        InstInterface.Logger.Write(string.Empty, ex);
        return false;
      }
    }
  }
}
