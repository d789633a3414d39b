/*
 * Immutable records that describe a parsed markdown document as a flat sequence of blocks, with
 * text held as styled runs.
 */
namespace NorreRo.Plugin.Ablage;

/// <summary>How a run is set; the flags combine.</summary>
[Flags]
public enum MdStyle { None = 0, Bold = 1, Italic = 2, Code = 4 }

public sealed record MdRun(string Text, MdStyle Style = MdStyle.None, string? Href = null);

/// <summary>Parsed markdown structure — an AST as a sequence of blocks.</summary>
public abstract record MdBlock;
public sealed record MdHeading(int Level, IReadOnlyList<MdRun> Runs) : MdBlock;
public sealed record MdPara(IReadOnlyList<MdRun> Runs) : MdBlock;
public sealed record MdQuote(IReadOnlyList<MdRun> Runs) : MdBlock;
public sealed record MdCode(string Text) : MdBlock;
public sealed record MdRule() : MdBlock;
/// <summary>
/// Check is nullable, so an item has three states: null, true or false.
/// </summary>
public sealed record MdItem(int Level, int Number, bool? Check, IReadOnlyList<MdRun> Runs) : MdBlock;
/// <summary>
/// Each header cell is a list of runs, and Rows nests rows, then cells, then runs.
/// </summary>
public sealed record MdTable(
    IReadOnlyList<IReadOnlyList<MdRun>> Head,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<MdRun>>> Rows) : MdBlock;
