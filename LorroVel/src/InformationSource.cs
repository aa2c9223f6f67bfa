namespace LorroVel;

/// <summary>Where a module's data came from and under which licence, if any, it may be used.</summary>
public sealed record InformationSource(string Name, string Url, DateTimeOffset RetrievedUtc, string? License = null);

/// <summary>A single published review.</summary>
public sealed record CriticReview(string Publication, string Url, DateOnly? Published = null, string? Author = null,
    int? Score = null, string? Excerpt = null,
    /// <summary>Endorsements of this review by readers, in whatever form the community gives them. Kept
    /// separate from <see cref="Score"/>: this is community judgement of the review rather than a critic's
    /// own rating of the game.</summary>
    int? HelpfulVotes = null);
