/*
 * States of an agent step; Waiting comes first, so it is the default.
 */
namespace BravaTia.Server.VO
{
    public enum AgentStepState
    {
        Waiting,
        Fail,
        Success
    }
}
