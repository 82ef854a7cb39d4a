/*
 * builds a few small assemblies once into a new temp folder, then checks the boolean each FensaVik
 * or QuavaVio call returns and the name/value pairs the FensaVik call leaves behind. All tests
 * share that folder through m_strDir, and Input maps a file name into it. The FensaVik tests call
 * LoadAssembly before each of its Get or Generate calls, as the Program example does.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using Microsoft.CSharp;
using WelveZa;
using Xunit;

namespace WelveZa.Tests
{
	/// <summary>
	/// makes each call to FensaVik and QuavaVio
	/// as the installer does, on assemblies built at run time
	/// </summary>
	public class InstallerCallTests
	{
		const string strGuid = "0F7A2C3E-5D41-4B7E-9C2A-1E3D5F7A9B0C";

		/// <summary>
		/// the static initializer runs BuildInputs once, before the first test touches the class,
		/// so every test reads the same files
		/// </summary>
		private static readonly string m_strDir = BuildInputs();

		/// <summary>
		/// compile one source file with mcs into strOutput
		/// </summary>
		private static string Compile(string strOutput, string strSource, string strOptions, params string[] strRefs)
		{
			CompilerParameters param = new CompilerParameters(strRefs, strOutput);
			param.CompilerOptions = strOptions;
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(param, strSource);
			// only the first error is reported, and the throw stops setup rather than letting
			// tests run on files that were never written
			if (results.Errors.HasErrors)
				throw new InvalidOperationException(results.Errors[0].ToString());
			return strOutput;
		}

		/// <summary>
		/// build the input assemblies in a new temp folder
		/// </summary>
		private static string BuildInputs()
		{
			string strDir = Path.Combine(Path.GetTempPath(), "welveza-" + Guid.NewGuid().ToString("N"));
			// creating the v2 folder also creates strDir, so no separate call is needed for the
			// root
			Directory.CreateDirectory(Path.Combine(strDir, "v2"));
			// sibling.dll is compiled first because a.dll references it by path
			string strSibling = Compile(Path.Combine(strDir, "sibling.dll"), "public class Sibling {}", "");
			// the Types field uses one type from each reference so every reference is recorded as
			// a dependency of a.dll; the version and Guid attributes give GenerateAssemblyValues
			// something to read
			Compile(Path.Combine(strDir, "a.dll"),
				"using System.Reflection; using System.Runtime.InteropServices;" +
				"[assembly: AssemblyVersion(\"1.2.3.4\")] [assembly: Guid(\"" + strGuid + "\")]" +
				"public class Used { public object[] Types = { typeof(Sibling), typeof(Microsoft.CSharp.RuntimeBinder.Binder)," +
				" typeof(System.Xml.XmlDocument), typeof(Accessibility.IAccessible) }; }",
				"", strSibling, "Microsoft.CSharp.dll", "System.Xml.dll", "Accessibility.dll");
			Compile(Path.Combine(strDir, "v2", "a.dll"), "[assembly: System.Reflection.AssemblyVersion(\"2.0.0.0\")]", "");
			string strModule = Compile(Path.Combine(strDir, "part.netmodule"), "public class Part {}", "/target:module");
			// linking the netmodule gives multi.dll a second file
			Compile(Path.Combine(strDir, "multi.dll"), "public class Multi {}", "/addmodule:" + strModule);
			// a .dll name with text content, for the load failures
			File.WriteAllText(Path.Combine(strDir, "text.dll"), "not an assembly");
			return strDir;
		}

		private static string Input(string strName)
		{
			return Path.Combine(m_strDir, strName);
		}

		[Fact]
		public void AreAssemblyFilesEqualComparesFullNames()
		{
			FensaVik vik = new FensaVik();
			Assert.True(vik.AreAssemblyFilesEqual(Input("a.dll"), Input("a.dll")));
			// files that differ only in version compare as unequal
			Assert.False(vik.AreAssemblyFilesEqual(Input("a.dll"), Input(Path.Combine("v2", "a.dll"))));
			Assert.False(vik.AreAssemblyFilesEqual(Input("a.dll"), Input("missing.dll")));
		}

		[Fact]
		public void GetAssemblyFilesListsModulesButNotMainFile()
		{
			FensaVik vik = new FensaVik();
			Assert.True(vik.LoadAssembly(Input("multi.dll")));
			Assert.True(vik.GetAssemblyFiles());
			// only the module path is listed, and multi.dll itself is not
			Assert.Equal(new string[] { Input("part.netmodule") }, vik.AllKeys);
		}

		[Fact]
		public void GenerateAssemblyValuesReadsNameAndAttributes()
		{
			FensaVik vik = new FensaVik();
			Assert.True(vik.LoadAssembly(Input("a.dll")));
			Assert.True(vik.GenerateAssemblyValues());
			Assert.Equal("1.2.3.4", vik["Version"]);
			Assert.Equal("a", vik["Name"]);
			Assert.Equal(strGuid, vik["GUID"]);
			Assert.Equal(CultureInfo.CurrentCulture.LCID.ToString(), vik["LCID"]);
			// a.dll is compiled without a key, so no token is expected
			Assert.Null(vik["PublicKeyToken"]);

			Assert.True(vik.LoadAssembly(typeof(object).Assembly.Location));
			Assert.True(vik.GenerateAssemblyValues());
			Assert.Equal("B77A5C561934E089", vik["PublicKeyToken"]);

			Assert.True(vik.LoadAssembly(Input("sibling.dll")));
			Assert.True(vik.GenerateAssemblyValues());
			// sibling.dll declares no Guid, and neither GUID nor LCID is expected
			Assert.Null(vik["GUID"]);
			Assert.Null(vik["LCID"]);
		}

		[Fact]
		public void GenerateDependencyListMarksGacAndLeavesOutListedNames()
		{
			FensaVik vik = new FensaVik();
			Assert.True(vik.LoadAssembly(Input("a.dll")));
			Assert.True(vik.GenerateDependencyList());
			// each value is the location, "|", then a flag; sibling.dll beside a.dll gets 0, and
			// only the suffix is checked for Microsoft.CSharp because its path is not fixed
			Assert.Equal(Input("sibling.dll") + "|0", vik["sibling"]);
			Assert.EndsWith("|1", vik["Microsoft.CSharp"]);
			// these are referenced by a.dll but expected to be left out
			Assert.Null(vik["System.Xml"]);
			Assert.Null(vik["Accessibility"]);
			Assert.Null(vik["mscorlib"]);
		}

		[Fact]
		public void LoadAssemblyTellsAssembliesFromOtherFiles()
		{
			FensaVik vik = new FensaVik();
			// a file that is not an assembly makes LoadAssembly return false
			Assert.False(vik.LoadAssembly(Input("text.dll")));
			Assert.True(vik.LoadAssembly(Input("a.dll")));
			Assert.True(vik.UnloadAssembly());
		}

		[Fact]
		public void GenerateComInteropKeysNeedsAnAssembly()
		{
			QuavaVio vio = new QuavaVio();
			Assert.True(vio.GenerateComInteropKeys(Input("a.dll")));
			Assert.False(vio.GenerateComInteropKeys(Input("text.dll")));
		}
	}
}
