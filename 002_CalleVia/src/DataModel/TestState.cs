/*
 * Names the states a test can be in, including Abort and None.
 */
using System.Xml.Serialization;

namespace CalleVia.DataModel
{
  public enum TestState
  {
    Initial,
    Preconditions,
    Save,
    StartEDM,
    StartMonitor,
    TestSteps,
    StopEDM,
    Restore,
    Shutdown,
    Abort,
    None
  }

}
