using System.Collections.Generic;
using Elrator.Core.Models;

namespace Elrator.Core.AI;

/// <summary>Istek offline üretimi sonucu (engine adı ile birlikte).</summary>
public sealed record OfflineQuizGenResult(bool Ok, QuizPackage? Package, List<string> ListeningScripts, string? EngineLabel, string? Error = null);
