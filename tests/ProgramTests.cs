/*
 * Each test drives the command-line program end to end. It writes small XML Schema files into a
 * fresh temporary folder that is made the current directory, runs Program.Main with chosen
 * arguments while capturing console output, then reads the files back to check attributes, file
 * names and printed messages. The constructor and Dispose set up and remove that folder around
 * every test, since xUnit builds a new instance per test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace NillToMinOccurs.Tests
{
    // One class, so the tests never run side by side: Program writes to Console and reads the
    // current directory, both shared by the whole process.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Used both as the xs prefix's namespace when writing schemas and to find xs:element and
        /// xs:import when reading them back.
        /// </summary>
        private static readonly XNamespace XS = "http://www.w3.org/2001/XMLSchema";

        /// <summary>
        /// A random name under the temp path, so each test starts in its own empty folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Captured during field initialisation, before the constructor changes the current
        /// directory, so Dispose can put it back.
        /// </summary>
        private readonly string oldFolder = Environment.CurrentDirectory;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            // Program is run with bare file names and finds the schema*.xsd files for -sl here, so
            // everything resolves inside the test folder.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            // Restored first so the folder is no longer the current directory when it is deleted
            // recursively with its files.
            Environment.CurrentDirectory = oldFolder;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The finally block puts the real writer back even if Main throws, so later tests and the
        /// runner do not keep printing into a discarded StringWriter.
        /// </summary>
        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { Program.Main(args); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        private static void Write(string fileName, string content, string targetNamespace = "urn:test")
        {
            // targetNamespace defaults to urn:test, the namespace that b.xsd imports in the cycle
            // test.
            File.WriteAllText(fileName, "<xs:schema xmlns:xs=\"" + XS + "\" targetNamespace=\"" + targetNamespace + "\">" + content + "</xs:schema>");
        }

        private static string Sequence(string elements)
        {
            // The Friend element in the restore test uses this Person type as its complex type.
            return "<xs:complexType name=\"Person\"><xs:sequence>" + elements + "</xs:sequence></xs:complexType>";
        }

        private static string[] Occurs(string fileName, string name)
        {
            // First throws if no element has that name. A missing attribute casts to null, so an
            // array such as ["0", null, null] means minOccurs="0" with no maxOccurs and no
            // nillable attribute.
            var element = XDocument.Load(fileName).Descendants(XS + "element").First(item => (string)item.Attribute("name") == name);
            return new[] { (string)element.Attribute("minOccurs"), (string)element.Attribute("maxOccurs"), (string)element.Attribute("nillable") };
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndChangesNothing()
        {
            Write("a.xsd", Sequence("<xs:element name=\"Name\" type=\"xs:string\" nillable=\"true\" />"));
            var before = File.ReadAllText("a.xsd");

            var output = Run();

            Assert.Contains("NILLTOMINOCCURS [File Name.XSD] -r", output);
            Assert.Contains("NILLTOMINOCCURS -sl", output);
            Assert.Equal(before, File.ReadAllText("a.xsd"));
        }

        [Fact]
        public void CancelNillableFollowsImportsAndEndsOnCycle()
        {
            // ab.xsd imports b.xsd, and b.xsd imports ab.xsd back, so the run ends only if already
            // visited files are not processed again.
            Write("ab.xsd", "<xs:import namespace=\"urn:b\" schemaLocation=\"b.xsd\" />" + Sequence(
                "<xs:element name=\"Name\" type=\"xs:string\" nillable=\"true\" />" +
                "<xs:element name=\"Age\" type=\"xs:int\" nillable=\"false\" />"));
            Write("b.xsd", "<xs:import namespace=\"urn:test\" schemaLocation=\"ab.xsd\" />" + Sequence(
                "<xs:element name=\"City\" type=\"xs:string\" minOccurs=\"1\" nillable=\"true\" />"), "urn:b");

            var output = Run("ab.xsd");

            Assert.DoesNotContain("Error", output);
            Assert.Equal(new[] { "0", null, null }, Occurs("ab.xsd", "Name"));
            // An element with nillable="false" is left as it was and gets no minOccurs.
            Assert.Equal(new[] { null, null, "false" }, Occurs("ab.xsd", "Age"));
            // An existing minOccurs="1" is replaced by "0" in the imported file too.
            Assert.Equal(new[] { "0", null, null }, Occurs("b.xsd", "City"));
        }

        [Fact]
        public void RestoreNillableDropsBoundedOccursOfSimpleTypesAndFollowsImports()
        {
            // Simple-typed elements are built-in xs types or the local simpleType Code. They lose
            // minOccurs and maxOccurs only when maxOccurs is absent or 1. Unbounded Tags and
            // complex-typed Friend keep theirs.
            Write("ab.xsd", "<xs:import namespace=\"urn:b\" schemaLocation=\"b.xsd\" />" +
                "<xs:simpleType name=\"Code\"><xs:restriction base=\"xs:string\" /></xs:simpleType>" + Sequence(
                "<xs:element name=\"Name\" type=\"xs:string\" minOccurs=\"0\" maxOccurs=\"1\" />" +
                "<xs:element name=\"Code\" type=\"Code\" minOccurs=\"0\" maxOccurs=\"1\" />" +
                "<xs:element name=\"Born\" type=\"xs:date\" minOccurs=\"0\" />" +
                "<xs:element name=\"Tags\" type=\"xs:string\" minOccurs=\"0\" maxOccurs=\"unbounded\" />" +
                "<xs:element name=\"Friend\" type=\"Person\" minOccurs=\"0\" maxOccurs=\"1\" />" +
                "<xs:element ref=\"Extra\" minOccurs=\"0\" /><xs:any minOccurs=\"0\" />"));
            // Place is not defined in any file, so City keeps minOccurs="0" while still gaining
            // nillable.
            Write("b.xsd", Sequence("<xs:element name=\"City\" type=\"Place\" minOccurs=\"0\" />"), "urn:b");

            var output = Run("ab.xsd", "-r");

            Assert.DoesNotContain("Error", output);
            Assert.Equal(new[] { null, null, "true" }, Occurs("ab.xsd", "Name"));
            Assert.Equal(new[] { null, null, "true" }, Occurs("ab.xsd", "Code"));
            Assert.Equal(new[] { null, null, "true" }, Occurs("ab.xsd", "Born"));
            Assert.Equal(new[] { "0", "unbounded", "true" }, Occurs("ab.xsd", "Tags"));
            Assert.Equal(new[] { "0", "1", "true" }, Occurs("ab.xsd", "Friend"));
            Assert.Equal(new[] { "0", null, "true" }, Occurs("b.xsd", "City"));
            // Only named xs:element nodes may carry nillable; the ref element and xs:any must not.
            Assert.All(XDocument.Load("ab.xsd").Descendants().Where(item => item.Name != XS + "element" || item.Attribute("ref") != null),
                item => Assert.Null(item.Attribute("nillable")));
        }

        [Fact]
        public void LinkRenamesSchemasAfterNamespaceAndPointsSchema0AtThem()
        {
            // The second import has no schemaLocation, so linking has to add one.
            Write("schema0.xsd",
                "<xs:import namespace=\"http://example.com/a\" schemaLocation=\"schema1.xsd\" />" +
                "<xs:import namespace=\"https://example.com/b\" />");
            Write("schema1.xsd", "", "http://example.com/a");
            Write("schema2.xsd", "", "https://example.com/b");

            var output = Run("-sl");

            Assert.DoesNotContain("Error", output);
            Assert.Equal(new[] { "example.coma.xsd", "example.comb.xsd", "schema0.xsd" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(item => item, StringComparer.Ordinal));
            Assert.Equal(new[] { "example.coma.xsd", "example.comb.xsd" },
                XDocument.Load("schema0.xsd").Root.Elements(XS + "import").Select(item => (string)item.Attribute("schemaLocation")));
        }

        [Fact]
        public void FailuresPrintErrorAndMessage()
        {
            // All these runs share one folder, so the file state builds up: no schemas, then
            // schema1 alone, then two schemas with no schema0.
            Assert.Contains("Error: Invalid parameter(s)!", Run("a.xsd", "-x"));
            Assert.Contains("Error: Schemes files 'schema*.xsd' not found!", Run("-sl"));
            Write("schema1.xsd", "");
            Assert.Contains("Error: Cannot merge one file!", Run("-sl"));
            Write("schema2.xsd", "");
            Assert.Contains("Error: Cannot find schema0.xsd", Run("-sl"));
            // Only the Error prefix is checked for a missing file, not the text that follows it.
            Assert.Contains("Error: ", Run("missing.xsd"));
        }
    }
}
