using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Policy;

namespace WelveZa
{
	/// <summary>
	/// This class is the so called untrusted wrapper
	/// it implements all the public methods which are relay
	/// able to load, evaluate and unload a assembly domain
	/// all properties are presented in this class during
	/// operation. 
	/// </summary>
	[ProgIdAttribute("WelveZa.FensaVik.11")]	
	[ClassInterface(ClassInterfaceType.AutoDispatch)]

	public class FensaVik  : NameValueCollection
	{
	    /// <summary>
	    /// Both fields are set only by LoadAssembly; every other member expects a successful
	    /// LoadAssembly call before it.
	    /// </summary>
	    private		AppDomain	m_Dom;
        private		INDomain	m_INDom;

		public FensaVik()
		{
		}

		/// <summary>
		/// compare two file with identical name but contain other version
		/// </summary>
		/// <param name="strPathName1"></param>
		/// <param name="strPathName2"></param>
		/// <returns></returns>
		public  bool AreAssemblyFilesEqual(string strPathName1, string strPathName2)
		{
			try
			{
				// Each load creates a new domain into m_Dom, so the first domain is unloaded
				// before the second load overwrites the field. Full names compare name, version,
				// culture and public key token, case-sensitively.
				if (!LoadAssembly(strPathName1))
					return false;
				string strName1=m_INDom.GetName();
				AppDomain.Unload(m_Dom);
				if (!LoadAssembly(strPathName2))
					return false;
				string strName2=m_INDom.GetName();
				AppDomain.Unload(m_Dom);
				if (strName1.Equals(strName2))
					return true;
			}
			catch(Exception)
			{
				AppDomain.Unload(m_Dom);
			}
			return false;
		}

		/// <summary>
		/// get all files which are included in assembly
		/// except original name
		/// </summary>
		/// <returns></returns>
		public bool GetAssemblyFiles()
		{
			return UseDomain(false, false, true);
		}

		/// <summary>
		/// get name version public key, etc... from assmebly
		/// </summary>
		/// <returns></returns>
		public bool GenerateAssemblyValues()
		{
			return UseDomain(true, false, false);
		}

		private bool UseDomain(bool bAttributes, bool bDependencies, bool bFiles)
		{
			// Results from an earlier call are removed first, so only the current assembly's
			// entries remain.
			Clear();
			bool bRetVal=false;
			try
			{
				// The collection is serialized across the domain boundary; the ref parameter
				// brings the filled copy back.
				NameValueCollection col = new NameValueCollection();
				// Only one flag is used, in the order dependencies, then attributes, then files.
				if (bDependencies) 
				{
					bRetVal=m_INDom.GenerateDependencyList(ref col);
				}
				else
				{
					if (bAttributes)
					{
						bRetVal=m_INDom.GenerateAssemblyValues(ref col);
					}
					else
					{
						if (bFiles)
						{
							bRetVal=m_INDom.GetAssemblyFiles(ref col);
						}
					}
				}
                
				for (int i=0 ; i < col.Count ; i++ )
				{
					string strKey =col.GetKey(i);
					string strValue=col.Get(i);
					this.Set(strKey,strValue);
				}
			}
			catch(Exception)
			{
			}

			// The domain is unloaded even after an exception, so every call needs a new
			// LoadAssembly first.
			AppDomain.Unload(m_Dom);
			return bRetVal;
		}
		/// <summary>
		/// create dependency list
		/// performance critical!
		/// </summary>
		/// <returns></returns>
		public bool GenerateDependencyList()
		{
			return UseDomain(false,  true,   false);
		}

		/// <summary>
		/// create assemly domain
		/// and bind our helper class 
		/// </summary>
		/// <param name="strPathName"></param>
		/// <returns></returns>
		public bool LoadAssembly(string strPathName)
		{
			
			try
			{
				//create domain
				AppDomainSetup setup = new AppDomainSetup();
				// The path must contain a directory separator. Otherwise LastIndexOf gives -1,
				// Substring throws and false is returned. Example: "C:\app\a.dll" gives base
				// "C:\app".
				int nIndex = strPathName.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
				setup.ApplicationBase=strPathName.Substring(0,nIndex);
				m_Dom= AppDomain.CreateDomain("MyDomain", null, setup);
				ObjectHandle objHandle=null;
				try
				{
					string strName = Assembly.GetExecutingAssembly().FullName;
					objHandle = m_Dom.CreateInstance(strName, "WelveZa.INDomain");					
				}
				catch(Exception)
				{
				}

				// The new domain's base is the target's directory, so this assembly may not be
				// found by name there. The fallback loads it from the host's base directory.
				if (objHandle==null)
				{
					string strNewName= System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "welveza.dll");
					objHandle = 	m_Dom.CreateInstanceFrom(strNewName,"WelveZa.INDomain");
				}

				if (objHandle==null)
					return false;

				m_INDom				= (INDomain)objHandle.Unwrap();
				bool bRetval		= m_INDom.LoadAssembly(strPathName);
				// On failure the domain is already unloaded here.
				if (!bRetval)
					AppDomain.Unload(m_Dom);

				return bRetval;
			}
			catch(Exception)
			{
				return false;
			}
		    
		}

		public bool UnloadAssembly()
		{
		    // Unload the appdomain
		    AppDomain.Unload( m_Dom );
            return true;
		}
	}
}
