namespace Dramevan.Web.JsonModel
{
    /// <summary>
    /// What went wrong, as the Id of a WebFaultExceptionMessage.
    /// </summary>
    public enum WebFaultExceptions
    {
        ExceptionMessage,
        SimulationIdOrSSXPathNotDefined,
        CouldNotFindSimulation,
        CouldNotFindSSX,
        CouldNotFindFile,
        MultipartNotSupported,
        InvalidArgument,
        SessionNotActive,
        NotEnoughDiskSpace
    }
}
