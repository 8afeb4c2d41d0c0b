/*
 * Loads Exchange assemblies that the runtime cannot find on its own by looking for them in the bin
 * folder of the installed Exchange directory. The static constructor records the install path. It
 * hooks the AppDomain's AssemblyResolve event only for versions at or above
 * ExchangeInfo.Version.Exchange2013. Callers only need to touch the class so that this constructor
 * runs.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace lanberex.MailServers
{
	class ExchangeAssemblyResolver
	{
        private static lanberex.Logging.Logger logger;
        private static string exchangeInstallDir;

		static ExchangeAssemblyResolver()
		{
            logger = new lanberex.Logging.Logger();
			ExchangeInfo exInfo = ExchangeInfo.Info;
			exchangeInstallDir = exInfo.installPath;
			
			if (exInfo.version < ExchangeInfo.Version.Exchange2013)
			{
                logger.Trace("ExchangeAssemblyResolver", "Assembly resolver is available only starting with 2013");
				return;
			}

			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveMissingAssemblies);
		}

        public void DoNothing()
        {
            //this is done for the assemly resolver to be loaded, so that static constructor takes care of the rest!
        }

		private static Assembly ResolveMissingAssemblies(object sender, ResolveEventArgs args)
		{
            logger.Trace("ResolveMissingAssemblies", "Resolving {0} ", args.Name);
            
			string libPath = "";
			string libName = "";
			int comma = args.Name.IndexOf(",");
			libName = (comma < 0 ? args.Name : args.Name.Substring(0, comma)) + ".dll";
			libPath = Path.Combine(exchangeInstallDir, "bin");			
			libPath = Path.Combine(libPath, libName);

            Assembly assembly = null;
            logger.Trace("ResolveMissingAssemblies", "Loading assembly from: {0}", libPath);
			try
			{
                assembly = Assembly.LoadFrom(libPath);
			}
			catch (Exception e)
			{
                // Returning null after a failed load tells the runtime the assembly stays
                // unresolved.
                logger.Fatal("ResolveMissingAssemblies", "{0}", e.ToString());
			}
			return assembly;
		}
	}
}
