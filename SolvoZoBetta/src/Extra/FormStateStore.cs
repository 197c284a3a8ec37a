/*
 * Keeps one form's string settings in formstate.xml, a file shared by all forms. Under the root,
 * each form has an element named after formName; its children are named by the encoded keys and
 * hold the values as text. Load adds the stored pairs to State. Save rewrites only this form's
 * element and leaves other forms' entries in place. I/O, access and XML errors are swallowed by
 * both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SolvoZo.Betta.Extra
{
    public class FormStateStore
    {
        private const string FORMSTATE_FILE = "formstate.xml";

        private string formName;
        private string fullPath;
        private Dictionary<string, string> currentState;

        public FormStateStore(string formName, string storePath)
        {
            this.formName = formName;
            this.fullPath = Path.Combine(storePath, FORMSTATE_FILE);
            this.currentState = new Dictionary<string, string>();
        }

        public Dictionary<string, string> State
        {
            get { return currentState; }
        }

        public void Load()
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fullPath);
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.Name == formName)
                        {
                            // Load expects State not to hold the stored keys yet. Dictionary.Add
                            // throws ArgumentException for a duplicate key, and that exception is
                            // not among those caught.
                            foreach (XmlNode cell in node.ChildNodes)
                                currentState.Add(XmlConvert.DecodeName(cell.Name), cell.InnerText);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (XmlException)
            {
            }
        }

        public void Save()
        {
            try
            {
                // A missing file is first created with an empty FormState root, so the
                // load-and-merge below always has a document to work on.
                if (!File.Exists(fullPath))
                {
                    XmlWriter temp = new XmlTextWriter(fullPath, System.Text.Encoding.UTF8);
                    temp.WriteStartDocument();
                    temp.WriteStartElement("FormState");
                    temp.WriteEndElement();
                    temp.WriteEndDocument();
                    temp.Close();
                }

                XmlDocument doc = new XmlDocument();

                doc.Load(fullPath);
                XmlNode parentNode = doc.DocumentElement;
                bool replaced = false;
                // Every element named after this form is rewritten, not just the first.
                foreach (XmlNode node in parentNode.ChildNodes)
                {
                    if (node.Name == formName)
                    {
                        replaced = true;
                        SaveNode(node, doc);
                    }
                }
                if (!replaced)
                {
                    XmlNode node = doc.CreateNode(XmlNodeType.Element, formName, "");
                    SaveNode(node, doc);
                    parentNode.AppendChild(node);
                }
                doc.Save(fullPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (XmlException)
            {
            }
        }

        private void SaveNode(XmlNode form, XmlDocument doc)
        {
            // Clears the form element's old children so that keys removed from State also
            // disappear from the file.
            form.RemoveAll();
            foreach (KeyValuePair<string, string> pair in currentState)
            {
                // XmlConvert.EncodeName turns any key into a legal element name, so "my key"
                // becomes "my_x0020_key". Load reverses this with DecodeName.
                XmlNode node = doc.CreateNode(XmlNodeType.Element, XmlConvert.EncodeName(pair.Key), "");
                node.InnerText = pair.Value;
                form.AppendChild(node);
            }
        }
    }
}
