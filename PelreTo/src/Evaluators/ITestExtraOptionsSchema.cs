/*
 * Static abstract, so implementers expose a test options schema without needing an instance.
 */
using PelreTo.Evaluators;
using System.Collections.Generic;


namespace PelreTo.Evaluators
{
    public interface ITestExtraOptionsSchema
    {
        static abstract List<ExtraOptionField> GetTestOptionsSchema();
    }
}
