using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;

namespace WelveZa
{
	/// <summary>
	///this class is instantiated in a new application domain
	///all operations are evaluated in this domain
	///at the end, this domain will be unloaded
	///again normal operation continues
	/// </summary>
	[ProgIdAttribute("WelveZa.INDomain.11")]	
	public class INDomain : MarshalByRefObject
	{
		/// <summary>
		/// This category id is written under each registered class's Implemented Categories key.
		/// </summary>
		const string strManagedCategoryGuid = "{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}";

		private ArrayList		m_RegTypes;
		private ArrayList		m_RegKeys;

		/// <summary>
		/// The path text is kept so GetAssemblyFiles can exclude the manifest file.
		/// </summary>
		public string  m_strPath;
		public Assembly m_asmbly;

		public INDomain()
		{
		}

		/// <summary>
		/// load assembly in new app domain
		/// </summary>
		/// <param name="strPathName"></param>
		/// <returns></returns>
		public bool LoadAssembly(string strPathName)
		{
			//get detailed infos 
			try
			{
				m_strPath=strPathName;
				m_asmbly =Assembly.LoadFrom(strPathName);			
			}
			//on error
			catch(Exception)
			{
				return false;
			}
		
			return true;
		}

		/// <summary>
		/// get assembly internal name
		/// </summary>
		/// <returns></returns>
		public string GetName()
		{
			// Throws if LoadAssembly has not succeeded, because m_asmbly is still null.
			return m_asmbly.FullName;
		}

		/// <summary>
		/// get all other files in assemly except its own name
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public bool GetAssemblyFiles(ref System.Collections.Specialized.NameValueCollection col)
		{
			col.Clear();
			FileStream[]  fileStreams = m_asmbly.GetFiles(true);
			string strFile;
			foreach(System.IO.FileStream file in fileStreams)
			{
				strFile = file.Name;
				// The comparison is textual and case-insensitive, so the manifest file is left out
				// only when its name matches the path passed to LoadAssembly.
				if ( String.Compare(m_strPath,strFile,true) != 0)
				{
					// File names are keys with empty values, so each file is listed once.
					col.Set(strFile,"");
				}
			}
			return true;
		}


		/// <summary>
		/// generate infos from attrib in class
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public bool GenerateAssemblyValues(ref System.Collections.Specialized.NameValueCollection col)
		{
			try
			{
				// If an exception occurs, false is returned and col keeps whatever was set before
				// it.
				col.Clear();
				AssemblyName	assemname = m_asmbly.GetName(true);
				string strInfo = assemname.Version.Major.ToString()+"."+
							assemname.Version.Minor.ToString()+"."+
							assemname.Version.Build.ToString()+"."+
							assemname.Version.Revision.ToString();
				col.Set("Version",strInfo);					
				// set public key token
				byte[] keyToken = assemname.GetPublicKeyToken();
				strInfo = "";
				if (keyToken!=null)
				{
					// Formatting one byte at a time gives two hex digits with no dashes, e.g.
					// bytes 0xB7,0x7A give "B77A". An unsigned assembly has an empty token, so no
					// key is set.
					for (int index=0; index< keyToken.Length ; index++)
					{
						strInfo+=BitConverter.ToString(keyToken, index, 1);
					}
				}

				if (strInfo.Length>0)
					col.Set("PublicKeyToken",strInfo);

				//set asembly simple name
				if (assemname.Name.Length>0)
					col.Set("Name",assemname.Name);

				//get preset attribs
				Object[] customattribs = m_asmbly.GetCustomAttributes(false);
				string strGUID="";
				string strCulture="";
				// Only exact attribute types match. A Culture key is written only for a non-empty
				// culture.
				for(int index = 0; index < customattribs.Length; index++)
				{
					Type	type =customattribs[index].GetType();
					if(type == typeof(AssemblyCultureAttribute))
					{
                        strCulture = ((AssemblyCultureAttribute)customattribs[index]).Culture;
						if (strCulture.Length>0)
							col.Set("Culture",strCulture);
					}
					else
					{
						if (type == typeof(GuidAttribute))
						{
							strGUID = ((GuidAttribute)customattribs[index]).Value;
							col.Set("GUID",strGUID);
						}
					}
				}
			
				//set LCID 
				if (strGUID.Length>0)
				{
					System.Globalization.CultureInfo info;
					if (strCulture.Length>0)
						info = System.Globalization.CultureInfo.CreateSpecificCulture(strCulture);
					else
						info = System.Globalization.CultureInfo.CurrentCulture;

					col.Set("LCID",info.LCID.ToString());
				}
			}
			catch(Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// generate dependencies of a assembly
		/// </summary>
		/// <param name="col"></param>
		/// <returns></returns>
		public bool GenerateDependencyList(ref System.Collections.Specialized.NameValueCollection col)
		{
			// Listed names and any name starting with "System" are skipped. The collection's
			// default key comparison ignores case.
			System.Collections.Specialized.NameValueCollection dontConsider = new System.Collections.Specialized.NameValueCollection();

			dontConsider.Set( "Microsoft.VisualBasic", "1");
			dontConsider.Set( "Microsoft.VisualBasic.Vsa", "1");
			dontConsider.Set( "Microsoft.Vsa", "1");
			dontConsider.Set( "Microsoft_VsaVb", "1");
			dontConsider.Set( "Microsoft.Vsa.Vb.CodeDOMProcessor", "1");
			dontConsider.Set( "Microsoft.VisualC", "1");
			dontConsider.Set( "Accessibility", "1");
			dontConsider.Set( "cscompmgd", "1");
			dontConsider.Set( "CustomMarshalers", "1");
			dontConsider.Set( "IEExecRemote", "1");
			dontConsider.Set( "IEHost", "1");
			dontConsider.Set( "IIEHost", "1");
			dontConsider.Set( "ISymWrapper", "1");
			dontConsider.Set( "Microsoft.JScript", "1");
			dontConsider.Set( "mscorcfg", "1");
			dontConsider.Set( "Regcode", "1");
			dontConsider.Set( "mscorlib", "1");		

			col.Clear();
			
			AssemblyName[] deps = m_asmbly.GetReferencedAssemblies();
			Evidence ev = m_asmbly.Evidence;

			string strName;
			string strSuppress;
			foreach (AssemblyName assembname in deps)
				{
					strName = assembname.Name;
					strSuppress = dontConsider.Get(strName);
					if (!strName.StartsWith("System")&& (strSuppress !="1"))
					{
						bool	bTrawl=false;
						// Load the required assembly using the evidence of the parent.
						// This makes sure that it will be found in the same directory.
                        
						try
						{
							// The value is the location plus "|1" for a global assembly cache
							// load, or "|0" otherwise, e.g. "C:\app\Foo.dll|0". Keys are simple
							// names, so references differing only in version share one entry.
							Assembly reqasmbly=Assembly.Load(assembname,ev);
							strName=reqasmbly.Location;
							if(reqasmbly.GlobalAssemblyCache)
								strName+="|1";
							else
								strName+="|0";
							
							col.Set(assembname.Name,strName );
						} // Could not load the assembly
						catch (Exception  )
						{
							bTrawl=true;
						}

						if (bTrawl == true) 
						{
							try
							{
								// The retry uses only the simple name, without version or key. If
								// it also fails, the dependency is left out, and the method still
								// returns true.
								Assembly reqasmbly=Assembly.Load(assembname.Name);							
								strName=reqasmbly.Location;
								if(reqasmbly.GlobalAssemblyCache)
									strName+="|1";
								else
									strName+="|0";
							
								col.Set(assembname.Name,strName );
							} // Could not load the assembly
							catch (Exception  )
							{
							}
						}
					}
				}
		

			return true;
		}

		// Registration Functions

		public void RegisterAssembly(ref System.Collections.Specialized.NameValueCollection col)
		{
			// The lists are rebuilt on each call. AddRegistryKey needs m_RegKeys to be created
			// first.
			m_RegKeys = new ArrayList();
			GetComTypes();
			foreach(Type t in m_RegTypes)
			{
				AddRegistrationForType(t);
			}
			foreach (RegistryValue pair in m_RegKeys )
			{
				// The verbatim string joins key and value name with two backslashes, e.g.
				// "CLSID\{...}\InprocServer32\\Class". The default value gives a trailing "\\".
				string strKey = pair.key + @"\\" + pair.name;
				col.Set(strKey, pair.value);
			}
		}

		public void GetComTypes()
		{
			m_RegTypes = new ArrayList();

			// Get the list of Assembly Modules
			Module [] AssemblyModules = m_asmbly.GetModules();
			// For each module, get the public types
			foreach(Module module in AssemblyModules)
			{
				// Type load failures propagate from here to the caller.
				Type[] Types = module.GetTypes();
				// if the type is COM visible, add it to the list
				foreach(Type type in Types)
				{
					// Interfaces can pass this filter; AddRegistrationForType drops them.
					if(Marshal.IsTypeVisibleFromCom(type) == true)
					{
						// Add public classes (not interfaces etc.)
						if(type.IsPublic == true || type.IsNestedPublic == true)
						{
							if(type.IsImport == false)
								m_RegTypes.Add(type);
						}
					}
				}
			}
		}



		public void AddRegistrationForType( Type t )
		{
			string strKeyName;
			string strSubkey;
			string strClassName = t.FullName;

			String asmName = t.Assembly.GetName().FullName;
			string asmVersion = t.Assembly.GetName().Version.ToString();
			string asmRuntimeVersion = t.Assembly.ImageRuntimeVersion;

			// Only concrete classes with a public parameterless constructor are registered.
			if(t.IsClass != true)// we are not interested in non-class types
				return;
			// If must have a default constructor (reference: from SDK tlbexp) 
			if(t.IsAbstract == true || 
				null == t.GetConstructor( 
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
					null,
					Type.EmptyTypes, 
					null)
				)
				return;
			// The GUID comes from GuidAttribute if present, otherwise it is generated from the
			// type. It is written in upper case inside braces.
			string guid = "{" + Marshal.GenerateGuidForType(t).ToString().ToUpper() + "}";

			// do we have a ProgId attribute on the Type?
			object[] attributes = t.GetCustomAttributes(typeof(ProgIdAttribute), true);
			string ProgIDname = null;

			// Without ProgIdAttribute the full class name is the ProgID. An empty attribute value
			// suppresses all ProgID keys.
			if(attributes.Length == 0)
				ProgIDname = strClassName;
			else
				ProgIDname = ((ProgIdAttribute)attributes[0]).Value;

			if ( ProgIDname != null )
			{
				if ( ProgIDname != string.Empty)
				{
					strKeyName = ProgIDname;
					AddRegistryKey(strKeyName, "", strClassName);
					AddRegistryKey(strKeyName + @"\CLSID", "", guid );
				}
			}
			else
			{
				ProgIDname = string.Empty;
			}
			strKeyName = @"CLSID\" + guid;

			if ( ProgIDname != string.Empty)
			{
				strSubkey = strKeyName + @"\ProgID";
				AddRegistryKey(strSubkey, "", ProgIDname);
			}
	
			AddRegistryKey(strKeyName, "", strClassName);
			strKeyName = strKeyName + @"\InprocServer32";
			AddRegistryKey(strKeyName, "", "mscoree.dll");
			AddRegistryKey(strKeyName, "Class", strClassName);
			AddRegistryKey(strKeyName, "Assembly", asmName);
			AddRegistryKey(strKeyName, "ThreadingModel", "Both");
			AddRegistryKey(strKeyName, "RuntimeVersion", asmRuntimeVersion);
			
			if(asmVersion != string.Empty)
			{
				strKeyName += @"\";
				strKeyName += asmVersion;
				AddRegistryKey(strKeyName, "Class", strClassName);
				AddRegistryKey(strKeyName, "Assembly", asmName);
				AddRegistryKey(strKeyName, "RuntimeVersion", asmRuntimeVersion);
			}

			// add "Implemented Categories" subkey
			string KeyName = @"CLSID\" + guid + @"\Implemented Categories\" + strManagedCategoryGuid; 
			AddRegistryKey(KeyName, "", "");		
		}

		/// <summary>
		/// Entries are appended in order and duplicates are kept. RegisterAssembly's Set keeps the
		/// last value for the same key and name.
		/// </summary>
		public void AddRegistryKey(string key, string name, string value)
		{
			RegistryValue regValue = new RegistryValue();
			regValue.key = key;
			regValue.name = name;
			regValue.value = value;
			m_RegKeys.Add(regValue);
		}
		
		private class RegistryValue
		{
			public string key;
			public string name;
			public string value;
		}
	}
}
