using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;

namespace Ec2ConfigLibrary.Model
{
    public static class PluginLoader
    {

        /// <summary>
        /// Only the keys are consulted, through ContainsKey. The values are never read.
        /// </summary>
        private static readonly Dictionary<Type, int> ValidInterfaceTypeDictionary = Util.CreateDictionaryFromArray<Type, int>(
           new Type[] 
           {
               typeof(IServices),
               typeof(IServices2)
           },
           1, // value to use for each key in the dictionary
           2);

        /// <summary>
        /// Checks whether Ec2Config can load a plugin of specified type, based on detecting a type declaration,
        /// annotation, and/or instance type interface.
        /// </summary>
        /// <param name="assembly">The assembly to validate.</param>
        /// <returns>Indication of success.</returns>
        public static bool ValidateAssembly(Assembly assembly)
        {
            Type type;
            return ValidateAssembly(assembly, out type);
        }

        /// <summary>
        /// Checks whether Ec2Config can load a plugin of specified type, based on detecting a type declaration,
        /// annotation, and/or instance type interface.
        /// 
        /// SIDE EFFECT: Sets instanceType to null if the assembly could not be validated.
        /// </summary>
        /// <param name="assembly">The assembly to validate.</param>
        /// <param name="instanceType">The type that could be loaded from the assembly or null.</param>
        /// <returns>Indication of success.</returns>
        public static bool ValidateAssembly(Assembly assembly, out Type instanceType)
        {
            instanceType = null;
            bool valid = false;

            // GetTypes lists every type, not only public ones, and the first type that passes wins
            // in the order reported. A ReflectionTypeLoadException from GetTypes is not caught
            // here.
            foreach (Type publicType in assembly.GetTypes())
            {
                valid = PluginLoader.ValidatePublicType(publicType);
                if (valid)
                {
                    instanceType = publicType;
                    break;
                }
            }

            return valid;
        }

        /// <summary>
        /// SIDE EFFECT: NONE.
        /// </summary>
        /// <param name="pluginType">Plugin type declaration to query for properties and interfaces.</param>
        /// <returns>Indication of success.</returns>
        public static bool ValidatePublicType(Type pluginType)
        {
            bool actuallyValid = false;

            // With inherit false, an attribute on a base class does not count; the type itself
            // must carry it.
            object[] attrs = pluginType.GetCustomAttributes(typeof(Ec2ConfigPluginLoadAttribute), false);
            if (attrs.Length > 0)
            {
                Ec2ConfigPluginLoadAttribute attr = attrs[0] as Ec2ConfigPluginLoadAttribute;
                if (attr == null)
                {
                    return false;
                }

                // A type needs both the attribute with Public set and one of the accepted
                // interfaces.
                if (!attr.Public)
                {
                    return false;
                }

                // The required IServices interface defines the public methods used by the EC2 Hosting Service.
                Type[] implementedInterfaces = pluginType.GetInterfaces();
                foreach (Type interfaceType in implementedInterfaces)
                {
                    // GetInterfaces includes inherited interfaces, so IServices or IServices2
                    // gained from a base type also qualifies.
                    if (PluginLoader.ValidInterfaceTypeDictionary.ContainsKey(interfaceType))
                    {
                        actuallyValid = true;
                        break;
                    }
                }
             }

            return actuallyValid;
        }

        /// <summary>
        /// Tries creating an instance of the specified plugin, handling any errors.
        /// </summary>
        /// <param name="pluginType">Plugin type to instantiate.</param>
        /// <param name="pluginInstance">Output instantiated plugin or null.</param>
        /// <returns>Indication of success.</returns>
        public static bool TryCreatePluginInstance(Type pluginType, out object pluginInstance)
        {
            bool isSuccess;
            pluginInstance = null;

            try
            {
                // Needs a public parameterless constructor. A missing one, or a constructor that
                // throws, is caught below.
                pluginInstance = Activator.CreateInstance(pluginType);
                isSuccess = true;
            }
            catch (Exception e)
            {
                // We should just log the exception and continue in case the plugin is poorly designed.
                isSuccess = false;
                // This goes to Trace, not to the service log.
                Trace.WriteLine("TryCreatePluginInstance: Failed to create instance of plugin: " + e.Message);
            }

            return isSuccess;
        }

    }
}
