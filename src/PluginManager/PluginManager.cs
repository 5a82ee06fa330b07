using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PluginManager
{
    /// <summary>
    /// 插件管理：从插件目录的程序集中找实现指定接口的类
    /// </summary>
    public class PluginManager
    {
        public string PluginPath { get; set; }

        /// <summary>
        /// An instance of the first public class, in the assemblies (*.dll) of PluginPath, that
        /// implements the interface of that name; null when there is none. A backslash in
        /// PluginPath separates directories, on every system.
        /// </summary>
        public object GetPluginFunction(string interfaceName)
        {
            string path = PluginPath.Replace('\\', Path.DirectorySeparatorChar);
            if (!Directory.Exists(path))
            {
                return null;
            }
            Type type = Directory.GetFiles(path, "*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.GetInterface(interfaceName) != null);
            return type == null ? null : Activator.CreateInstance(type);
        }
    }
}
