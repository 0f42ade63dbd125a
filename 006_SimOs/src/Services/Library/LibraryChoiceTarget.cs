using System;

namespace SimOs.Services.Library;

/// <summary>One owner a candidate can be installed for.</summary>
public sealed record LibraryChoiceTarget(Guid Id, string Name);
