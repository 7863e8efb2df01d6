/*
 * Static abstract members let generic code read an implementer's key prefix and option schema
 * without an instance.
 */
using System.Collections.Generic;

namespace PelreTo.Evaluators
{
    public interface IHasExtraOptions
    {
        static abstract string SettingKeyPrefix { get; }

        static abstract List<ExtraOptionField> GetSchema();
    }
}
