using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace WelveZa
{
	/// <summary>
	/// This class is the so called untrusted wrapper
	/// it implements all the public methods which are relay
	/// able to load, evaluate and unload a assembly domain
	/// all properties are presented in this class during
	/// operation. 
	/// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgIdAttribute("WelveZa.QuavaVio.11")]	

	public class QuavaVio : NameValueCollection
	{
		private		INDomain	m_INDom;
		private     AppDomain   m_Dom;

		public QuavaVio()
		{
		}

		/// <summary>
		/// interop with com clients
		/// </summary>
		/// <param name="strPathName"></param>
		/// <returns></returns>
		public  bool GenerateComInteropKeys(string strPathName)
		{
			Clear();
			if (LoadAssembly(strPathName) )
			{
				try
				{
					NameValueCollection col = new NameValueCollection();
					// Once the load succeeds, true is returned even if registration throws, and
					// the collection then stays empty.
					m_INDom.RegisterAssembly(ref col);
					// Unload the appdomain
					AppDomain.Unload( m_Dom );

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
                return true;
			}
			return false;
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
				// The path needs a directory separator; otherwise Substring throws and false is
				// returned.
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
				// The fallback loads this assembly from the host's base directory, because the new
				// domain's base is the target's directory.
				if (objHandle==null)
				{
					string strNewName= System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "welveza.dll");
					objHandle = 	m_Dom.CreateInstanceFrom(strNewName,"WelveZa.INDomain");
				}
				if (objHandle==null)
					return false;
				m_INDom				= (INDomain)objHandle.Unwrap();
				bool bRetval		= m_INDom.LoadAssembly(strPathName);
				if (!bRetval)
					AppDomain.Unload(m_Dom);

				return bRetval;
			}
			catch(Exception)
			{
				return false;
			}
		    
		}
	}
}
