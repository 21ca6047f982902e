// Part of the Excel stand-in: Excel's COM objects. The add-in sees them through ComProxy as the
// Office interfaces it declares (embedded interop types, which no other assembly can name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Excel
{
    /// <summary>
    /// A transparent proxy that passes for any Microsoft.Office interface and calls the target's
    /// member of the same name (get_COMAddIns, Item, get_NumberFormatLocal, ...).
    /// </summary>
    public class ComProxy : RealProxy, IRemotingTypeInfo
    {
        private readonly MarshalByRefObject _target;

        private ComProxy(MarshalByRefObject target) : base(target.GetType())
        {
            _target = target;
        }

        public static object Wrap(MarshalByRefObject target) => new ComProxy(target).GetTransparentProxy();

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o) =>
            fromType.IsInstanceOfType(_target) || (fromType.IsInterface && (fromType.Namespace ?? "").StartsWith("Microsoft.Office"));

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = _target.GetType().GetMethods().FirstOrDefault(m => m.Name == call.MethodName && m.GetParameters().Length == call.ArgCount);
            if (method == null)
                return new ReturnMessage(new MissingMethodException(_target.GetType().Name, call.MethodName), call);
            try
            {
                var args = call.Args;
                return new ReturnMessage(method.Invoke(_target, args), args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                return new ReturnMessage(ex.InnerException, call);
            }
        }
    }

    /// <summary>Excel.Application.</summary>
    public class Application : MarshalByRefObject
    {
        private readonly ComAddIns _comAddIns = new ComAddIns();

        public Worksheet Range { get; } = new Worksheet();

        public object get_COMAddIns() => ComProxy.Wrap(_comAddIns);

        public ComAddIns AddIns => _comAddIns;

        /// <summary>Application.International for the settings the add-in reads; an English Excel.</summary>
        public object get_International(object index)
        {
            switch (Convert.ToInt32(index))
            {
                case 3: return get_DecimalSeparator();
                case 19: return "y";
                case 20: return "m";
                case 21: return "d";
                default: return null;
            }
        }

        /// <summary>
        /// The separator comes from the thread's current culture here. Excel answers its own
        /// setting, which can differ from the system one when system separators are turned off.
        /// </summary>
        public string get_DecimalSeparator() => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        public bool get_FixedDecimal() => false;
        public int get_FixedDecimalPlaces() => 2;
    }

    public class ComAddIns : MarshalByRefObject
    {
        private readonly Dictionary<string, ComAddIn> _addIns = new Dictionary<string, ComAddIn>();

        public void Add(string progId, object addInObject) => _addIns[progId] = new ComAddIn { Object = addInObject, Description = progId };

        /// <summary>
        /// Only a ProgId string finds an add-in here, whereas Excel's COMAddIns.Item also takes a
        /// 1-based number.
        /// </summary>
        public object Item(object index) =>
            _addIns.TryGetValue(Convert.ToString(index), out var addIn) ? ComProxy.Wrap(addIn) : throw new ArgumentException($"No COM add-in {index}");
    }

    public class ComAddIn : MarshalByRefObject
    {
        public object Object { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The sheet's cells by A1 address, as Application.Range["Sheet1!A1"] gives them.</summary>
    public class Worksheet
    {
        private readonly Dictionary<string, Cell> _cells = new Dictionary<string, Cell>();

        public Cell Cell(string address)
        {
            // The sheet name is dropped, so the same address on any sheet gives the same cell
            // here, unlike Excel.
            address = address.Substring(address.IndexOf('!') + 1).Replace("$", "").ToUpperInvariant();
            lock (_cells)
            {
                if (!_cells.TryGetValue(address, out var cell))
                    _cells.Add(address, cell = new Cell());
                return cell;
            }
        }

        public object this[string address] => ComProxy.Wrap(Cell(address));
    }

    public class Cell : MarshalByRefObject
    {
        public object NumberFormatLocal { get; set; } = "General";
    }
}
