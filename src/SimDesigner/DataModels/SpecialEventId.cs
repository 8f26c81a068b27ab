/*
 * Special event kinds, numbered from zero in declared order, starting with ParameterLimits.
 */
namespace SimDesigner.DataModels
{
    public enum SpecialEventId
    {
        ParameterLimits,
        TimeInState,
        TimeInPhase,
        TimeInHandler,
        TimeInScenario,
        TestUserDefinedVariable,
        Timer,
        TestGenericExpression
    }
}
