namespace NorneVik.Platform;

/// <summary>One completed upload: its id and how many slices it holds.</summary>
public sealed record UploadHandle(string Id, int Chunks);
