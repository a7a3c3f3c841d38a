/*
 * Holds one saved linear AI editing step in a read-only field.
 */
using System.Runtime.CompilerServices;
using ObroVex.Session;

public struct StepWrapper
{
    public readonly SavedAISession.LinearAIEditingStep Step;
    public StepWrapper(SavedAISession.LinearAIEditingStep step)
    {
        Step = step;
    }
}
