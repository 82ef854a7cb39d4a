using System;
using System.Collections.Specialized;
using System.IO;
using WelveZa;

namespace Inspect
{
	/// <summary>
	/// does the installer's part: makes each call to FensaVik and QuavaVio
	/// on an assembly and prints what it returns
	/// usage: Inspect.exe assembly [other assembly]
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// needs at least one argument, made absolute against the working directory.
			string strPath = Path.GetFullPath(args[0]);
			FensaVik vik = new FensaVik();
			// Call loads the assembly again before each of these four, the unload included.
			Call(vik, strPath, "UnloadAssembly", vik.UnloadAssembly);
			Call(vik, strPath, "GenerateAssemblyValues", vik.GenerateAssemblyValues);
			Call(vik, strPath, "GetAssemblyFiles", vik.GetAssemblyFiles);
			Call(vik, strPath, "GenerateDependencyList", vik.GenerateDependencyList);

			QuavaVio vio = new QuavaVio();
			// QuavaVio is given the path directly, with no LoadAssembly before it.
			Print("GenerateComInteropKeys", vio.GenerateComInteropKeys(strPath), vio);

			// compares only when a second path is given.
			if (args.Length > 1)
				Print("AreAssemblyFilesEqual", vik.AreAssemblyFilesEqual(strPath, Path.GetFullPath(args[1])), null);
		}

		/// <summary>
		/// load the assembly, then make the call when it loaded
		/// </summary>
		static void Call(FensaVik vik, string strPath, string strName, Func<bool> call)
		{
			bool bLoaded = vik.LoadAssembly(strPath);
			Print("LoadAssembly", bLoaded, null);
			if (bLoaded)
				Print(strName, call(), vik);
		}

		/// <summary>
		/// print a call's result and the pairs of its collection
		/// </summary>
		static void Print(string strName, bool bResult, NameValueCollection col)
		{
			Console.WriteLine(strName + ": " + bResult);
			if (col == null)
				return;
			foreach (string strKey in col.AllKeys)
				Console.WriteLine(strKey + " = " + col[strKey]);
		}
	}
}
