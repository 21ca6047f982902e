// The host's side of the Excel-DNA stand-in: the state that Excel and Excel-DNA keep (the
// registration table, defined names, the calling cell, running async calls, queued macros),
// driven by the Excel stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ExcelDna.Registration;

namespace ExcelDna.Integration
{
    internal static class ExcelHost
    {
        private class Registered
        {
            public double Id;
            public ExcelFunctionRegistration Registration;
        }

        private class AsyncCall
        {
            public bool Done;
            public object Result;
            public readonly HashSet<ExcelReference> Callers = new HashSet<ExcelReference>();
        }

        /// <summary>
        /// xlGetName answers this bare file name here, whereas Excel answers the full path of the
        /// XLL.
        /// </summary>
        internal const string XllName = "ObneRen-AddIn.xll";

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Registered> _registered = new Dictionary<string, Registered>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, AsyncCall> _async = new Dictionary<string, AsyncCall>();
        private static readonly HashSet<ExcelReference> _dirty = new HashSet<ExcelReference>();
        private static readonly Queue<ExcelAction> _macros = new Queue<ExcelAction>();
        private static double _nextId = 1;

        internal static object Application { get; set; }
        internal static bool InFunctionWizard { get; set; }
        internal static UnhandledExceptionHandler ExceptionHandler { get; set; }
        internal static List<Assembly> AddInAssemblies { get; } = new List<Assembly>();
        internal static ExcelReference Caller { get; set; }

        internal static ExcelFunctionRegistration GetRegistration(string name)
        {
            lock (_lock)
                return _registered.TryGetValue(name, out var entry) ? entry.Registration : null;
        }

        internal static void Register(string name, ExcelFunctionRegistration registration)
        {
            lock (_lock)
            {
                _registered[name] = new Registered { Id = _nextId++, Registration = registration };
                _names.Add(name);
            }
        }

        internal static object Call(int xlFunction, object[] args)
        {
            lock (_lock)
            {
                switch (xlFunction)
                {
                    case XlCall.xlGetName:
                        return XllName;
                    case XlCall.xlfEvaluate:
                        return _registered.TryGetValue((string)args[0], out var entry) ? (object)entry.Id : ExcelError.ExcelErrorName;
                    case XlCall.xlfSetName:
                        // A name alone deletes the defined name.
                        if (args.Length < 2)
                            return _names.Remove((string)args[0]);
                        return _names.Add((string)args[0]);
                    case XlCall.xlfUnregister:
                        // Only a numeric register id unregisters here, whereas Excel's
                        // xlfUnregister also accepts a DLL name.
                        var registered = _registered.FirstOrDefault(r => args[0] is double id && r.Value.Id == id);
                        return registered.Key != null && _registered.Remove(registered.Key);
                    case XlCall.xlfRegister:
                        // A command with no worksheet function behind it; args[3] is its name.
                        var command = new Registered { Id = _nextId++ };
                        _registered[(string)args[3]] = command;
                        _names.Add((string)args[3]);
                        return command.Id;
                    case XlCall.xlfCaller:
                        return (object)Caller ?? ExcelError.ExcelErrorRef;
                    case XlCall.xlfReftext:
                        var reference = (ExcelReference)args[0];
                        return $"{reference.SheetName}!{reference.ToA1()}";
                    // Any other function number answers #VALUE! here, without doing what Excel
                    // does for it.
                    default:
                        return ExcelError.ExcelErrorValue;
                }
            }
        }

        /// <summary>Calls the registered function as Excel does, converting the arguments to its parameters.</summary>
        internal static object Evaluate(ExcelReference caller, string name, object[] args)
        {
            var registration = GetRegistration(name);
            if (registration?.Method == null)
                return ExcelError.ExcelErrorName;
            var parameters = registration.Method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object arg = i < args.Length ? args[i] : ExcelMissing.Value;
                if (!TryConvertArgument(arg, parameters[i].ParameterType, out values[i]))
                    return ExcelError.ExcelErrorValue;
            }
            Caller = caller;
            try
            {
                var result = registration.Method.Invoke(null, values);
                return registration.Method.ReturnType == typeof(void) ? true : result;
            }
            catch (TargetInvocationException ex)
            {
                return ExceptionHandler != null ? ExceptionHandler(ex.InnerException) : ExcelError.ExcelErrorValue;
            }
            finally
            {
                Caller = null;
            }
        }

        private static bool TryConvertArgument(object arg, Type type, out object value)
        {
            value = null;
            if (type == typeof(object))
            {
                value = arg;
                return true;
            }
            if (arg is ExcelMissing)
            {
                value = type == typeof(string) ? "" : Activator.CreateInstance(type);
                return true;
            }
            if (type == typeof(string))
            {
                value = Convert.ToString(arg, CultureInfo.InvariantCulture);
                return true;
            }
            try
            {
                if (arg is string text)
                    arg = double.Parse(text, CultureInfo.InvariantCulture);
                value = type == typeof(int) ? (int)Math.Truncate(Convert.ToDouble(arg)) : Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string ArgumentsKey(object parameters)
        {
            var list = parameters as object[] ?? new[] { parameters };
            return string.Join(",", list.Select(p => p == null ? "null" : $"{p.GetType().Name}:{Convert.ToString(p, CultureInfo.InvariantCulture)}"));
        }

        internal static object RunAsync(string key, ExcelFunc asyncFunc)
        {
            lock (_lock)
            {
                // Here the first cell that evaluates a finished key takes its result and removes
                // the call, so another cell with the same key starts a new call. Excel-DNA keeps
                // the finished value for every cell that shares the key.
                if (_async.TryGetValue(key, out var running))
                {
                    if (running.Done)
                    {
                        _async.Remove(key);
                        return running.Result;
                    }
                    if (Caller != null)
                        running.Callers.Add(Caller);
                    return ExcelError.ExcelErrorNA;
                }
                var call = new AsyncCall();
                if (Caller != null)
                    call.Callers.Add(Caller);
                _async.Add(key, call);
                Task.Run(() =>
                {
                    object result;
                    try
                    {
                        result = asyncFunc();
                    }
                    catch (Exception ex)
                    {
                        result = ExceptionHandler != null ? ExceptionHandler(ex) : ExcelError.ExcelErrorValue;
                    }
                    lock (_lock)
                    {
                        call.Result = result;
                        call.Done = true;
                        _dirty.UnionWith(call.Callers);
                        Monitor.PulseAll(_lock);
                    }
                });
                return ExcelError.ExcelErrorNA;
            }
        }

        /// <summary>True while an async call started by a cell has not been taken back by a recalculation.</summary>
        internal static bool HasPendingAsync()
        {
            lock (_lock)
                return _async.Values.Any(a => !a.Done) || _dirty.Count > 0;
        }

        /// <summary>Waits until some cells ask to be recalculated, and hands them over.</summary>
        internal static List<ExcelReference> WaitForRecalc(TimeSpan timeout)
        {
            lock (_lock)
            {
                if (_dirty.Count == 0)
                    Monitor.Wait(_lock, timeout);
                var cells = _dirty.ToList();
                _dirty.Clear();
                return cells;
            }
        }

        /// <summary>The calculation has ended: Excel lets go of the async calls whose values its cells took.</summary>
        internal static void EndCalculation()
        {
            lock (_lock)
                foreach (var key in _async.Where(a => a.Value.Done).Select(a => a.Key).ToList())
                    _async.Remove(key);
        }

        /// <summary>
        /// Queued macros run only when RunMacros is called, which ExcelSession.Calculate does after
        /// each round of evaluation. Excel-DNA runs them on its own as soon as Excel is ready.
        /// </summary>
        internal static void QueueMacro(ExcelAction action)
        {
            lock (_lock)
                _macros.Enqueue(action);
        }

        internal static void RunMacros()
        {
            while (true)
            {
                ExcelAction action;
                lock (_lock)
                {
                    if (_macros.Count == 0)
                        return;
                    action = _macros.Dequeue();
                }
                action();
            }
        }

        internal static List<string> RegisteredNames()
        {
            lock (_lock)
                return _registered.Where(r => r.Value.Registration != null).Select(r => r.Key).ToList();
        }
    }
}
