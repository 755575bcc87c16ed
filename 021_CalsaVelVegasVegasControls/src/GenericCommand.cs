/*
 * Wraps two delegates as a WPF ICommand: Execute and CanExecute pass their parameter straight to
 * the supplied callbacks.
 */
using System;
using System.Windows.Input;

namespace CalsaVel.Vegas.VegasControls
{
	public class GenericCommand : ICommand
	{
		private readonly Action<object> _execute;
		private readonly Func<object, bool> _canExecute;

		public GenericCommand(Action<object> execute, Func<object, bool> canExecute)
		{
			_execute = execute ?? throw new ArgumentNullException(nameof(execute));
			_canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute));
		}

		/// <summary>
		/// With no predicate given, the command can always execute.
		/// </summary>
		public GenericCommand(Action<object> execute) : this(execute, _ => true)
		{
		}

		public event EventHandler CanExecuteChanged;

		/// <summary>
		/// Nothing else in this class raises CanExecuteChanged, so callers must invoke this when
		/// their predicate's inputs change.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}

		public bool CanExecute(object parameter)
		{
			return _canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			_execute(parameter);
		}
	}
}
