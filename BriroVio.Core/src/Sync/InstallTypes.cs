namespace BriroVio.Core.Sync;

/// <summary>Um retrato do andamento, na ordem em que o ProgressReporter passa os campos.</summary>
public sealed record InstallProgress(
    InstallPhase Phase,
    long BytesDone,
    long BytesTotal,
    int FilesDone,
    int FilesTotal,
    double Rate,
    TimeSpan? Remaining);

/// <summary>
/// IProgress que chama direto, na thread de quem reporta (o Progress&lt;T&gt; do .NET posta no
/// contexto de sincronização e pode chegar fora de ordem).
/// </summary>
public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

/// <summary>O resultado de "Verificar arquivos".</summary>
public sealed record VerifyReport(
    string BuildId,
    int Files,
    long Bytes,
    IReadOnlyList<string> FailedPaths,
    IReadOnlyList<string> RepairedPaths)
{
    /// <summary>Arquivos que continuam errados depois do reparo.</summary>
    public int Failed => FailedPaths.Count;

    public bool Healthy => Failed == 0;
}

/// <summary>O manifesto que veio não é o build que o canal anuncia.</summary>
public sealed class ChannelMismatchException(string message) : Exception(message);

/// <summary>Não cabe no disco: <see cref="Needed"/> bytes, <see cref="Free"/> livres.</summary>
public sealed class NotEnoughDiskException(long needed, long free)
    : Exception($"espaço insuficiente: precisa de {needed} bytes, há {free} livres");

/// <summary>Por que a pasta do jogo não pode ser mexida agora.</summary>
public enum BuildBlocker
{
    /// <summary>O jogo está aberto e segura os arquivos.</summary>
    GameSeemsRunning,
    /// <summary>Algo segura os arquivos, mas não se sabe o quê.</summary>
    UnknownProcesses,
}

/// <summary>A instalação não pode seguir por causa de <see cref="Blocker"/>.</summary>
public sealed class InstallBlockedException(BuildBlocker blocker, string message) : Exception(message)
{
    public BuildBlocker Blocker { get; } = blocker;
}
