/*
 * Loads assemblies embedded as manifest resources and serves them through
 * AppDomain.AssemblyResolve. RegistDLL reads every matching resource of the calling assembly,
 * loads it from bytes, and stores it by full name; AssemblyResolve hands a stored assembly back
 * when the runtime asks for that name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace com.fendador.load
{
    public static class LoadResoureDll
    {
        /// <summary>
        /// Assemblies loaded from resources, keyed by full name; an entry becomes null once it has
        /// been handed out.
        /// </summary>
        private static Dictionary<string, Assembly> LoadedDlls = new Dictionary<string, Assembly>();
        /// <summary>
        /// Used only as a set of calling assemblies already registered.
        /// </summary>
        private static  Dictionary<string,object> Assemblies = new Dictionary<string, object>();
        
        static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string fullName = new AssemblyName(args.Name).FullName;
            try
            {
                Assembly result;
                // Each stored assembly is returned once. A later request for the same name, or any
                // unknown name, ends in the catch and yields null.
                if (LoadedDlls.TryGetValue(fullName, out result) && result != null)
                {
                    LoadedDlls[fullName] = null;
                    return result;
                }else{
                    throw new System.DllNotFoundException(fullName);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        public static void RegistDLL(string pattern = "*.dll")
        {
            // Frame 1 is the method that called RegistDLL, so resources come from the caller's
            // assembly, not this one.
            System.Reflection.Assembly currentAssembly = new System.Diagnostics.StackTrace(0).GetFrame(1).GetMethod().Module.Assembly;
            if (Assemblies.ContainsKey(currentAssembly.FullName))
            {
                return;
            }
            
            Assemblies.Add(currentAssembly.FullName,null);
            // One handler is added for each newly registered caller.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve);
            string[] resourceNames = currentAssembly.GetManifestResourceNames();
            // Turns the glob into an anchored, case-insensitive regex: . stays literal, * matches
            // any run and _ matches any one character, so *.dll becomes ^.*\.dll$.
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("^"+pattern.Replace(".","\\.").Replace("*",".*").Replace("_",".")+"$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (var s in resourceNames)
            {
                if (reg.IsMatch(s))
                {
                    // A failure reading or loading one resource is swallowed, and the next
                    // resource is tried.
                    try
                    {
                        System.IO.Stream stream = currentAssembly.GetManifestResourceStream(s);
                        byte[] ary = new byte[stream.Length];
                        stream.Read(ary, 0, (int)stream.Length);
                        Assembly newAssembly = Assembly.Load(ary);
                        // If an assembly with the same full name is already stored, the newly
                        // loaded one is not stored.
                        if (LoadedDlls.ContainsKey(newAssembly.FullName))
                        {
                            continue;
                        }
                        LoadedDlls[newAssembly.FullName] = newAssembly;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }
    }
}
