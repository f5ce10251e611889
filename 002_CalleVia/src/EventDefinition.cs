/*
 * Lists event kinds: messages, parameter-monitoring start and stop, close visibility, disconnect,
 * message box, status log and close.
 */
namespace CalleVia
{
   public enum EventDefinition
  {
    OperationMessage,
    ExceptionMessage,
    DebugMessage,
    StartParameterMonitoring,
    StopParameterMonitoring,
    ShowClose,
    HideClose,
    Disconnect,
    ShowMessageBox,
    PrintStatusLog,
    Close
  }
}
