/*
 * Contract for downloading a file to sign and uploading its signed stream by file ID.
 */
namespace Application.Services
{
    public interface IFileService
    {
        Task<Stream> DownloadFileToSignAsync(string fileId);
        Task UploadSignedFileAsync(Stream stream, string fileId);
    }
}
