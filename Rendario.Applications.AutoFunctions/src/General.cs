/*
 * Holds the originator name that AutofunctionsInterface passes to its logger.
 */
namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic
{
  public static class General
  {
    public static readonly string LogOriginator = "TemAppCommon.AutoFunctionsInterfaceBusinessLogic";
  }
}
