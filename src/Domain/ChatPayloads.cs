namespace Domain;

// Request bodies written as JSON. The property names are the JSON field names, so they keep the
// lower-case form the services read.

/// <summary>A chat request: the model and its messages.</summary>
internal sealed record ChatRequest<TModel, TMessages>(TModel model, TMessages messages);

/// <summary>One message: its role and its content.</summary>
internal sealed record JsonMessage<TRole, TContent>(TRole role, TContent content);

/// <summary>A text part of a message's content.</summary>
internal sealed record JsonContent2<TType, TText>(TType type, TText text);

/// <summary>A sound part of a message's content: its type and the sound itself.</summary>
internal sealed record ImageContentPart<TType, TAudio>(TType type, TAudio input_audio);

/// <summary>The sound of a <see cref="ImageContentPart{TType, TAudio}"/>: base64 data and its format.</summary>
internal sealed record ImageUrl<TData, TFormat>(TData data, TFormat format);
