namespace Teltaren.Core.Engines;

/// <summary>Motore che ispeziona un file alla volta, in ordine crescente di <see cref="Order"/>.</summary>
public interface IDetectionEngine
{
    string Name { get; }

    int Order { get; }

    /// <summary>
    /// A null result means this engine found nothing in the file.
    /// </summary>
    ValueTask<Detection?> InspectAsync(FileContext file, CancellationToken ct);
}
