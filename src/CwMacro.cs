namespace Hcc.Module.Cw;

/// <summary>One transmit slot's label and text.</summary>
/// <param name="Label">Label shown for the slot.</param>
/// <param name="Text">Text the slot sends.</param>
public sealed record CwMacro(string Label, string Text);
