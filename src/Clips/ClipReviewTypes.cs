/*
 * Immutable records pair a clip review's input (candidate and preselected clips, title lines,
 * summary flag) with its outcome.
 */
namespace EvsaZo.Clips;

public record ClipReviewRequest(
    IReadOnlyList<ClipEvent> Candidates,
    IReadOnlyList<ClipEvent> Preselected,
    IReadOnlyList<string> TitleLines,
    bool CreateSummary
);

public record ClipReviewResult(
    IReadOnlyList<ClipEvent> Selected,
    bool CreateSummary,
    IReadOnlyList<string> TitleLines
);
