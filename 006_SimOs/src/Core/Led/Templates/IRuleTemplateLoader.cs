/*
 * Declares a rule template loader with asynchronous initialization and a read-only list of all
 * templates.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Led.Templates;

public interface IRuleTemplateLoader
{
    Task InitializeAsync();
    IReadOnlyList<RuleTemplate> All { get; }
}
