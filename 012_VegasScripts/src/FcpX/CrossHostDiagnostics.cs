using System.Collections.Generic;
using VegasScripts.Export.FcpX;

namespace VegasScripts.FcpX
{
	/// <summary>
	/// Collects export warnings as plain strings and flushes them
	/// to an export diagnostics report on demand.
	/// </summary>
	public sealed class CrossHostDiagnostics
	{
		private readonly List<string> _messages = new List<string>();

		public IReadOnlyList<string> Messages => _messages;

		public void Add(string message)
		{
			if (!string.IsNullOrWhiteSpace(message))
				_messages.Add(message);
		}

		public bool HasEntries()
		{
			return _messages.Count > 0;
		}

		public void FlushTo(ExportDiagnosticsReport report, string category = "CrossHost")
		{
			if (report == null)
				return;

			foreach (var message in _messages)
				report.Warning(category, message);
			_messages.Clear();
		}
	}
}
