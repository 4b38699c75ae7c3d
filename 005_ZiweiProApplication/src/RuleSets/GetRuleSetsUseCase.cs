/*
 * Lists the rule sets the catalog offers, presets first and the user-defined entry last. Any
 * filtering (such as the trial's standard-only list) is the caller's.
 */
using ZiweiPro.Rulesets;

namespace ZiweiPro.Application.RuleSets;

public sealed class GetRuleSetsUseCase
{
    private readonly IRuleSetCatalog _catalog;

    public GetRuleSetsUseCase(IRuleSetCatalog catalog)
    {
        _catalog = catalog;
    }

    public IReadOnlyList<RuleSetDescriptor> Execute() => _catalog.GetAll();
}
