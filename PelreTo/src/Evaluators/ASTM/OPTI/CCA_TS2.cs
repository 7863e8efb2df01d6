using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.OPTI;

/// <summary>
/// OPTI CCA-TS2 evaluator implementing ASTM protocol.
///
/// Uses the standard ASTM behavior of the base class without device-specific overrides.
/// </summary>
public class CCA_TS2 : ASTM
{
    public CCA_TS2(Analyzer analyzer) : base(analyzer)
    {
        // No overrides; all parsing and framing come from the base class.
        LogVerbose(VerboseCategory.SessionLifecycle, "CCA_TS2 evaluator initialized (ASTM protocol)");
    }
}
