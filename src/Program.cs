/*
 * Rewrites XML Schema files in place, in one of three modes that Main picks from the command line.
 * The first mode turns nillable="true" on sequence children into minOccurs="0". The reverse mode
 * adds nillable="true" to optional local elements and drops the occurrence limits on single
 * simple-typed elements. Both of these modes process one schema and then each schema it imports,
 * recursively, sharing a list of finished paths so that each file is handled once. The third mode
 * renames the schema*.xsd files in the working directory after their target namespaces and points
 * the imports in schema0.xsd at those names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace NillToMinOccurs
{
    public class Program
    {
        public static void Main(string[] args)
        {            
            try
            {
                Console.WriteLine("Fabrikam NILL XSD converter (c) 2011-13 v0.4");
                Console.WriteLine();

                // With no arguments only the usage text is printed and no file is touched.
                if (args == null || args.Count() == 0) 
                {
                    Console.WriteLine("Examples:");

                    Console.WriteLine();
                    Console.WriteLine("Replace nil to min occurs (Fixing schema generated with XSD.EXE from C#)");
                    Console.WriteLine("NILLTOMINOCCURS [File Name.XSD]");

                    Console.WriteLine();
                    Console.WriteLine("Add nil from min occurs 0 (Fixing general schema converted to C# by XSD.EXE)");
                    Console.WriteLine("NILLTOMINOCCURS [File Name.XSD] -r");

                    Console.WriteLine();
                    Console.WriteLine("Linking schema1..?.xsd to schema0.xsd for different namespaces");
                    Console.WriteLine("NILLTOMINOCCURS -sl");

                    return;
                }
                
                // One argument is a file name unless it is -sl, and two arguments need -r in
                // second place; any other count or flag reaches the throw below, and its message
                // is printed by the catch.
                if (args.Length == 1)
                {
                    if (args[0] == "-sl")
                        LinkDifferentNameSpaceSchemes();
                    else
                        CancelNillable(args[0]);
                }
                else if (args.Length == 2 && args[1] == "-r")
                { 
                    RestoreNillable(args[0]); 
                }
                else 
                    throw new NotSupportedException("Invalid parameter(s)!");
            }
            catch (Exception ex) 
            { 
                // Only the message is printed; files saved before the failure keep their changes,
                // because each schema is saved as soon as it is processed.
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        private static void CancelNillable(string fileName)
        {            
            CancelNillable(fileName, new List<string>());
        }

        /// <summary>
        /// filesDone is shared by every level of the recursion and must not be null.
        /// </summary>
        private static void CancelNillable(string fileName, List<string> filesDone)
        {
            if (filesDone == null)
                throw new NotSupportedException();

            // Files are matched by full path, so a schema done once is skipped when imported again.
            if (filesDone.Count(item => Path.GetFullPath(item) == Path.GetFullPath(fileName)) > 0)
                return;

            var xsdFile = new XsdFile(fileName);
            foreach (var element in xsdFile.SequenceElements)
            {
                foreach (var inner in element.Elements())
                {
                    // Attributes are matched by Name.ToString(), which equals the bare local name
                    // only for attributes without a namespace.
                    var minOccursAttribute = inner.Attributes().FirstOrDefault(item => "minOccurs".Equals(item.Name.ToString(), StringComparison.InvariantCulture));
                    var nillableAttribute = inner.Attributes().FirstOrDefault(item => "nillable".Equals(item.Name.ToString(), StringComparison.InvariantCulture));

                    // Only the exact text "true" counts. For example, <xs:element name="a"
                    // nillable="true" minOccurs="1"/> becomes <xs:element name="a"
                    // minOccurs="0"/>, and an element without nillable is left as it is.
                    if (nillableAttribute != null && "true".Equals(nillableAttribute.Value, StringComparison.InvariantCulture))
                    {
                        if (minOccursAttribute != null)
                            minOccursAttribute.Value = "0";
                        else
                            inner.Add(new XAttribute("minOccurs", "0"));

                        nillableAttribute.Remove();
                    }                    
                }
            }            
            xsdFile.Save();

            // The file is recorded before its imports are visited, so an import chain that leads
            // back here stops at the check above instead of recursing forever.
            filesDone.Add(fileName);

            foreach (var import in xsdFile.ImportedNamespaceElements)
            {
                var location = Path.Combine(Path.GetDirectoryName(fileName), XsdFile.GetFileLocation(import));
                // A relative schemaLocation resolves against the importing file's folder; a missing
                // schemaLocation gives null and makes the run throw.
                CancelNillable(location, filesDone);
            }
        }

        private static void RestoreNillable(string fileName)
        {
            RestoreNillable(fileName, new List<string>());
        }

        /// <summary>
        /// Same traversal as the cancel direction: shared non-null list, full-path check, save,
        /// record, then recurse into imports.
        /// </summary>
        private static void RestoreNillable(string fileName, List<string> filesDone)
        {
            if (filesDone == null)
                throw new NotSupportedException();

            if (filesDone.Count(item => Path.GetFullPath(item) == Path.GetFullPath(fileName)) > 0)
                return;

            var xsdFile = new XsdFile(fileName);
            foreach (var element in xsdFile.SequenceElements)
            {
                foreach (var inner in element.Elements())
                {
                    var minOccursAttribute = inner.Attributes().FirstOrDefault(item => "minOccurs".Equals(item.Name.ToString(), StringComparison.InvariantCulture));
                    var maxOccursAttribute = inner.Attributes().FirstOrDefault(item => "maxOccurs".Equals(item.Name.ToString(), StringComparison.InvariantCulture));
                    var nillableAttribute = inner.Attributes().FirstOrDefault(item => "nillable".Equals(item.Name.ToString(), StringComparison.InvariantCulture));
                    var typeAttribute = inner.Attributes().FirstOrDefault(item => "type".Equals(item.Name.ToString(), StringComparison.InvariantCulture));
                    // nillable is allowed only on a local element declaration, not on a reference,
                    // wildcard, group or nested particle.
                    if (minOccursAttribute != null && minOccursAttribute.Value == "0" && "element".Equals(inner.Name.LocalName, StringComparison.InvariantCulture) && inner.Attribute("ref") == null)
                    {
                        if (nillableAttribute != null) 
                            nillableAttribute.Value = "true";
                        else
                            inner.Add(new XAttribute("nillable", "true"));
                    }

                    // A type counts as built-in when its text contains "xs:" in any case, as in
                    // type="xs:string". Otherwise this file's top-level children are searched for
                    // one whose name equals the whole type text, and a simpleType found there also
                    // counts. An empty type attribute makes that lookup throw.
                    var isBuiltInValues = typeAttribute != null && (typeAttribute.Value ?? String.Empty).ToLower().Contains("xs:");
                    if (typeAttribute != null && isBuiltInValues == false)
                    {
                        var typeDefinition = xsdFile.Root.Elements().FirstOrDefault(item => IsElementAttributeName(item, typeAttribute.Value));
                        isBuiltInValues = typeDefinition != null && "simpleType".Equals(typeDefinition.Name.LocalName, StringComparison.InvariantCulture);
                    }

                    // A missing maxOccurs means 1, so only a present maxOccurs="unbounded" keeps
                    // the occurrence attributes.
                    var unbounded = maxOccursAttribute != null && "unbounded".Equals(maxOccursAttribute.Value, StringComparison.InvariantCulture);
                    // Example: <xs:element name="a" type="xs:int" minOccurs="0"/> gets
                    // nillable="true" above and then loses minOccurs here. Complex-typed and
                    // unbounded elements keep both attributes. The nillable step must run first
                    // because it reads minOccurs.
                    if (isBuiltInValues && unbounded == false)
                    {
                        if (minOccursAttribute != null) minOccursAttribute.Remove();
                        if (maxOccursAttribute != null) maxOccursAttribute.Remove();
                    }
                }
            }            
            xsdFile.Save();

            filesDone.Add(fileName);

            foreach (var import in xsdFile.ImportedNamespaceElements)
            {
                var location = Path.Combine(Path.GetDirectoryName(fileName), XsdFile.GetFileLocation(import));
                RestoreNillable(location, filesDone);
            }                        
        }

        /// <summary>
        /// True only when the element has a name attribute whose value equals name exactly, with
        /// case significant.
        /// </summary>
        private static bool IsElementAttributeName(XElement element, string name)
        {
            if (element == null) throw new ArgumentNullException("element");
            if (String.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

            var nameAttribute = element.Attributes().FirstOrDefault(attr => "name".Equals(attr.Name.ToString(), StringComparison.InvariantCulture));
            return nameAttribute != null && nameAttribute.Value.Equals(name, StringComparison.InvariantCulture);
        }

        private static void LinkDifferentNameSpaceSchemes()
        {
            // Only the process's current directory is searched, without subfolders.
            string[] files = Directory.GetFiles(Environment.CurrentDirectory, "schema*.xsd");
            if (files.Count() == 0) 
                throw new Exception("Schemes files 'schema*.xsd' not found!");

            if (files.Count() == 1) 
                throw new Exception("Cannot merge one file!");

            // At least two matches are needed, and one must end in schema0.xsd, the only file
            // whose imports are rewritten.
            if (files.Count(item => item.EndsWith("schema0.xsd")) == 0) 
                throw new Exception("Cannot find schema0.xsd");

            var mainXsdFile = new XsdFile(files.First(item => item.EndsWith("schema0.xsd")));
            // Each import's schemaLocation is set by the same namespace-to-name rule used below to
            // rename files, so references and file names match. An import without a namespace
            // throws before any file is moved.
            foreach (var element in mainXsdFile.ImportedNamespaceElements)
            {
                var fileName = XsdFile.SuggestedFileName(element);
                XsdFile.SetFileLocation(element, fileName);
            }

            foreach (var file in files) 
            {
                if (file.EndsWith("schema0.xsd") == false)
                {
                    // A file whose targetNamespace is missing or empty throws here, leaving
                    // earlier files renamed and schema0.xsd unsaved.
                    var impXsdFile = new XsdFile(file);

                    string path = Path.Combine(Path.GetDirectoryName(file), impXsdFile.SuggestedFileName());
                    // An existing file with the target name is deleted first, because File.Move
                    // does not overwrite.
                    if (File.Exists(path))
                        File.Delete(path);
                    
                    File.Move(file, path);
                }
            }
            // schema0.xsd keeps its name and is saved only after every rename has succeeded.
            mainXsdFile.Save();
        }
    }
}
