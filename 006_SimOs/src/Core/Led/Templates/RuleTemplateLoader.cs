using System.IO;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.Serialization;
using SimOs.Core.Logging;

namespace SimOs.Core.Led.Templates;

/// <summary>
/// Discovers, reads, caches and instantiates <see cref="RuleTemplate"/>s from
/// a directory of single-template (<c>*.ruletemplate.json</c>) files.
/// </summary>
/// <remarks>
/// Fail-soft: a file that fails to parse is skipped (with a warning) rather
/// than crashing init, so one author's broken file never takes the whole
/// templates directory down.
/// </remarks>
[ServiceRegistration(Lifetime.Transient)]
[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(IRuleTemplateLoader))]
public sealed class RuleTemplateLoader : IRuleTemplateLoader
{
    private const int SchemaVersion = 1;
    private readonly string _assetsDir;
    private readonly ILoggerAdapter<RuleTemplateLoader>? _logger;
    private readonly VersionedJsonLoader<RuleTemplate> _loader;
    private readonly List<RuleTemplate> _all = new();
    private readonly object _lock = new();

    /// <summary>
    /// Creates a rule template loader for the directory at
    /// <paramref name="assetsDir"/> (absolute, or a relative path).
    /// </summary>
    public RuleTemplateLoader(string assetsDir, ILoggerAdapter<RuleTemplateLoader>? logger = null)
    {
        _assetsDir = assetsDir;
        _logger = logger;
        _loader = new VersionedJsonLoader<RuleTemplate>(
            SchemaVersion, null, LedProfileSerializerOptions.Default);
    }

    /// <summary>
    /// Creates a rule template loader rooted at the <c>Assets\RuleTemplates</c>
    /// directory next to the executable.
    /// </summary>
    public RuleTemplateLoader(ILoggerAdapter<RuleTemplateLoader>? logger = null)
        : this(Path.Combine(AppContext.BaseDirectory, "Assets", "RuleTemplates"), logger)
    {
    }

    /// <summary>Every template discovered so far, in load order.</summary>
    public IReadOnlyList<RuleTemplate> All
    {
        get
        {
            lock (_lock)
            {
                return _all.ToArray();
            }
        }
    }

    /// <summary>Discovers and loads every <c>*.ruletemplate.json</c> in the directory; idempotent.</summary>
    public Task InitializeAsync()
    {
        lock (_lock)
        {
            // Clearing first makes repeated calls replace the list rather than add duplicates, but
            // readers can briefly see an empty or partly filled list while loading runs.
            _all.Clear();
        }

        if (!Directory.Exists(_assetsDir))
        {
            _logger?.LogWarning("Rule template directory does not exist: {0}", _assetsDir);
            return Task.CompletedTask;
        }

        foreach (var file in Directory.EnumerateFiles(_assetsDir, "*.ruletemplate.json"))
        {
            try
            {
                using var stream = File.OpenRead(file);
                // A null result counts as unreadable, and any exception is logged; in both cases
                // only this file is dropped.
                var template = _loader.Load(stream);
                if (template is null)
                {
                    _logger?.LogWarning("Skipped unreadable rule template file: {0}", file);
                    continue;
                }
                lock (_lock)
                {
                    _all.Add(template);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Failed to load rule template at {0}: {1}", file, ex.Message);
            }
        }

        // Reads the count outside the lock, so a concurrent reload can make the logged number
        // stale.
        _logger?.LogInformation("Loaded {0} rule templates from {1}.", _all.Count, _assetsDir);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The template's own rule, with a fresh GUID for its Id — ready to add
    /// to a profile's rule list.
    /// </summary>
    public static ConditionalRule<ILedEffect> Apply(RuleTemplate template, LedMap map)
    {
        ArgumentNullException.ThrowIfNull(template);
        // The copy made by with keeps everything else from the template's rule, including shared
        // references; each call gives a new time-ordered id, so applying a template twice adds two
        // distinct rules. The map is not used.
        return template.Rule with { Id = Guid.CreateVersion7().ToString() };
    }
}
