namespace AiSelection;

// JSON bodies written by the research agent. The property names are the JSON field names read by
// the command-line tools, so they keep their lower-case form.

/// <summary>One line of streamed input: its type and the message it carries.</summary>
internal sealed record JsonRequest<TType, TMessage>(TType type, TMessage message);

/// <summary>A settings file holding the tool settings.</summary>
internal sealed record JsonRoot<TTools>(TTools tools);

/// <summary>The tools left out of a run.</summary>
internal sealed record JsonItems<TExclude>(TExclude exclude);
