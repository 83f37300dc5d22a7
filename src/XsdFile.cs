/*
 * Wraps one schema file loaded into an XDocument, exposes the parts the converter edits, and
 * writes changes back to the same path with Save. Its static helpers read or set an import's
 * schemaLocation and turn a namespace URI into a file name. The directory-linking mode uses that
 * name both for import locations and for renaming files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace NillToMinOccurs
{
    public class XsdFile
    {
        private const string NameSpaceXS = "http://www.w3.org/2001/XMLSchema";

        private const string ImportSchemaLocationAttributeName = "schemaLocation";
        
        private readonly string fileName;
        /// <summary>
        /// Edits made through Root or the returned elements change this document directly and reach
        /// disk only when Save is called.
        /// </summary>
        private readonly XDocument xml;

        public XsdFile(string fileName)
        {
            xml = XDocument.Load(fileName);
            this.fileName = fileName;
        }

        public string TargetNameSpace
        {
            get
            {
                // The local name is matched ignoring case; null is returned when the attribute is
                // absent.
                var attribute = xml.Root.Attributes().FirstOrDefault(item => "targetNamespace".Equals(item.Name.LocalName, StringComparison.InvariantCultureIgnoreCase));
                return attribute != null ? attribute.Value : null;
            }
        }

        public IEnumerable<XElement> ImportedNamespaceElements 
        { 
            get 
            {
                // Only direct children of the root are returned, whatever their namespace. The
                // query is lazy, so it reflects the document at the time it is enumerated.
                return xml.Root.Elements().Where(item => "import".Equals(item.Name.LocalName, StringComparison.InvariantCultureIgnoreCase));
            } 
        }
        
        public IEnumerable<XElement> SequenceElements
        {
            get 
            {
                // Unlike imports, sequences are found at any depth, but only in the XML Schema
                // namespace.
                return xml.Descendants(XName.Get("sequence", NameSpaceXS));
            }
        }

        public XElement Root { get { return xml.Root; } }

        public void Save()
        {
            xml.Save(fileName); 
        }

        public string SuggestedFileName()
        {
            return SuggestedFileName(this.TargetNameSpace);
        }

        public static string SuggestedFileName(XElement importElement)
        {
            if (importElement == null) throw new NotSupportedException();

            var namespaceAttribute = importElement.Attributes().FirstOrDefault(item => "namespace".Equals(item.Name.LocalName, StringComparison.InvariantCultureIgnoreCase));
            if (namespaceAttribute == null) throw new NotSupportedException();

            return SuggestedFileName(namespaceAttribute.Value);
        }

        public static string SuggestedFileName(string namespaceValue)
        {
            if (String.IsNullOrEmpty(namespaceValue)) throw new NotSupportedException();

            var ns = namespaceValue.Replace("https://", String.Empty).Replace("http://", String.Empty);

            // The characters invalid in file names or paths on the running platform form a regex
            // character class; Regex.Escape keeps them literal inside it.
            string invalid = new string(Path.GetInvalidFileNameChars() ) + new string(Path.GetInvalidPathChars());
            Regex r = new Regex(String.Format("[{0}]", Regex.Escape(invalid)));

            return r.Replace(ns, String.Empty) + ".xsd";
        }

        public static void SetFileLocation(XElement importElement, string fileLocation)
        {
            if (importElement == null) return;
            // Attribute names are compared ignoring case; a missing attribute is added without a
            // namespace.
            var attribute = importElement.Attributes().FirstOrDefault(item => ImportSchemaLocationAttributeName.ToLower() == item.Name.LocalName.ToLower());
            if (attribute == null)
                importElement.Add(new XAttribute(ImportSchemaLocationAttributeName, fileLocation));
            else
                attribute.Value = fileLocation;
        }

        public static string GetFileLocation(XElement importElement)
        {
            // A null element or an absent attribute gives null, which callers pass straight to
            // Path.Combine.
            if (importElement == null) return null; 
            var attribute = importElement.Attributes().FirstOrDefault(item => ImportSchemaLocationAttributeName.ToLower() == item.Name.LocalName.ToLower());
            if (attribute == null)
                return null;
            else
                return attribute.Value;
        }        

    }
}
