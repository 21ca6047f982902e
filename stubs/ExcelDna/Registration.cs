// Stand-in for Excel-DNA's ExcelDna.Registration namespace: the registration table that the
// Excel stand-in evaluates formulas against.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;

namespace ExcelDna.Registration
{
    public class ExcelParameterRegistration
    {
        public ExcelArgumentAttribute ArgumentAttribute { get; set; }
    }

    public class ExcelFunctionRegistration
    {
        public ExcelFunctionAttribute FunctionAttribute { get; set; }
        public List<ExcelParameterRegistration> ParameterRegistrations { get; set; }
        internal MethodInfo Method { get; set; }
    }

    public static class ExcelRegistration
    {
        /// <summary>
        /// Every public static method of the add-in's assemblies marked [ExcelFunction], with the
        /// function name and argument names filled in from the method where the attributes lack them.
        /// </summary>
        public static IEnumerable<ExcelFunctionRegistration> GetExcelFunctions()
        {
            foreach (Assembly assembly in ExcelHost.AddInAssemblies)
                foreach (var type in assembly.GetExportedTypes())
                    foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        var attribute = method.GetCustomAttribute<ExcelFunctionAttribute>();
                        if (attribute == null)
                            continue;
                        var function = (ExcelFunctionAttribute)attribute.MemberwiseCopy();
                        function.Name = function.Name ?? method.Name;
                        yield return new ExcelFunctionRegistration
                        {
                            FunctionAttribute = function,
                            Method = method,
                            ParameterRegistrations = method.GetParameters().Select(p =>
                            {
                                var argument = (ExcelArgumentAttribute)p.GetCustomAttribute<ExcelArgumentAttribute>()?.MemberwiseCopy() ?? new ExcelArgumentAttribute();
                                argument.Name = argument.Name ?? p.Name;
                                return new ExcelParameterRegistration { ArgumentAttribute = argument };
                            }).ToList()
                        };
                    }
        }

        /// <summary>
        /// Registering only fills ExcelHost's table, which the formulas here are evaluated against.
        /// Excel-DNA's RegisterFunctions registers each function with Excel through xlfRegister.
        /// </summary>
        public static void RegisterFunctions(IEnumerable<ExcelFunctionRegistration> registrationEntries)
        {
            foreach (var entry in registrationEntries)
                ExcelHost.Register(entry.FunctionAttribute.Name, entry);
        }

        private static object MemberwiseCopy(this object source)
        {
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);
        }
    }
}
