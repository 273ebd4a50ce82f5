/*
 * Wraps an IManagedCommand as an ICommand whose incoming parameter is first translated by the
 * first parameter adapter that accepts it. The factory methods create the stateful subclass when
 * the command implements IStatefulManagedCommand. The constructor hooks each adapter's
 * ConversionChanged so that bound controls re-query CanExecute. CanExecute needs a conversion, no
 * inhibitor veto and the wrapped command's approval, while Execute needs only a conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Obrivan.Utils;


namespace Obrivan.UIComposition.Commanding
{
    public class MultiAdaptedCommand : ICommand
    {
        public static MultiAdaptedCommand CreateMultiAdaptedCommand(IManagedCommand cmd, ICommandAdapter adapter)
        {
            cmd.AssertParameterNotNull("cmd");
            adapter.AssertParameterNotNull("adapter");
    
            // Asks the adapter for this command's parameter adapters and inhibitors, then makes
            // the same subclass choice as the overload below.
            var parameterAdapters = adapter.GetParameterAdapters(cmd);
            var inhibitors = adapter.GetInhibitors(cmd);

            return cmd is IStatefulManagedCommand ? new StatefulMultiAdaptedCommand(cmd, parameterAdapters, inhibitors) : new MultiAdaptedCommand(cmd, parameterAdapters, inhibitors);
        }


        public static MultiAdaptedCommand CreateMultiAdaptedCommand(IManagedCommand cmd, IEnumerable<IParameterAdapter> adapters, IEnumerable<ICommandInhibitor> inhibitors)
        {
            return cmd is IStatefulManagedCommand ? new StatefulMultiAdaptedCommand(cmd, adapters, inhibitors) : new MultiAdaptedCommand(cmd, adapters, inhibitors);
        }



        protected MultiAdaptedCommand(IManagedCommand cmd, IEnumerable<IParameterAdapter> adapters, IEnumerable<ICommandInhibitor> inhibitors)
        {
            Command = cmd;
            ParameterAdapters = adapters;
            this.Inhibitors = inhibitors;

            // A changed conversion can change whether a parameter is accepted, so each adapter's
            // ConversionChanged re-raises CanExecuteChanged.
            ParameterAdapters.ForEach(pa => pa.ConversionChanged += pa_ConversionChanged);
        }

        void pa_ConversionChanged(object sender, EventArgs e)
        {
            RaiseCanExecuteChanged();
        }



        public IManagedCommand Command { get; private set; }

        public IEnumerable<IParameterAdapter> ParameterAdapters { get; private set; }


        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Adapters are tried in sequence order and only the first whose CanConvert accepts
        /// converts; with A rejecting and B accepting, B's result is used. On no match newParam
        /// stays null and false is returned.
        /// </summary>
        public bool TryConvert(object parameter, out object newParam)
        {
            newParam = null;

            var pa = ParameterAdapters.FirstOrDefault(a => a.CanConvert(Command, parameter));
            if (pa == null)
                return false;
            
            newParam = pa.Convert(Command, parameter);
            return true;
        }

        public bool CanConvert(object parameter)
        {
            object newParam;
            return TryConvert(parameter, out newParam);
        }

        public bool CanExecute(object parameter)
        {
            object newParam;
            if (!TryConvert(parameter, out newParam))
                return false;

            // Inhibitors receive both the original and the converted parameter, and any single one
            // returning true blocks the command.
            if (Inhibitors.Any(a => a.IsInhibited(Command, parameter, newParam)))
                return false;

            return Command.CanExecute(newParam);
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            object newParam;
            // A parameter that no adapter accepts is ignored rather than passed on unconverted.
            if (!TryConvert(parameter, out newParam))
                return;

            Command.Execute(newParam);
        }


        public override string ToString()
        {
            return Command.ToString();
        }


        public IEnumerable<ICommandInhibitor> Inhibitors { get; private set; }
    }
}
