/*
 * Carries one event's type, given at construction, plus an optional source, description and
 * integer, double, string or object payload that callers set as needed.
 */
using System;

namespace CalleVia
{
	public class EventArgs
	{
		public EventDefinition EventType
		{
			get;
			set;
		}

		public object Source
		{
			get;
			set;
		}

		public int IntPara
		{
			get;
			set;
		}

		public double DoublePara
		{
			get;
			set;
		}

		public string StringPara
		{
			get;
			set;
		}

		public string EventDescription
		{
			get;
			set;
		}

		public object ObjectPara
		{
			get;
			set;
		}

		public EventArgs(EventDefinition ev)
		{
			this.EventType = ev;
		}
	}
}
