/*
 * Where a product keeps its local AI model and how it can be switched off: the folder under
 * LocalAppData, the environment variables that disable the AI or name the model file, the model's
 * file name and the download facts (URL, SHA-256, size) the model download dialog checks.
 */
namespace FortuneKit.LocalAi;

public sealed record LocalAiOptions(
    string AppDataFolderName,
    string DisableEnvVar,
    string ModelFileEnvVar,
    string ModelFileName,
    string ModelDownloadUrl,
    string ExpectedModelSha256,
    long ExpectedModelSizeBytes);
