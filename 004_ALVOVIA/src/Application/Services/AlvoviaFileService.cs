/*
 * Lists the files to sign, downloads one file's PDF and uploads its signed copy through the API
 * client. Download and upload run in the background workers, outside any browser request, so
 * they go without the bearer token; the upload is sent as multipart form data.
 */
using Application.Common.Contracts;
using Application.Common.Interfaces;

namespace Application.Services;

public interface IAlvoviaFileService : IFileService
{
    Task<FilesToSign> GetFilesToSignAsync(GetFilesToSignRequest request);
}

public class AlvoviaFileService : BaseService, IAlvoviaFileService
{
    public AlvoviaFileService(IApiClient apiClient) : base(apiClient)
    {
    }

    public Task<FilesToSign> GetFilesToSignAsync(GetFilesToSignRequest request)
    {
        return ApiClient.PostAsync<FilesToSign>("File/GetFilesToSign", request);
    }

    public Task<Stream> DownloadFileToSignAsync(string fileId)
    {
        return ApiClient.PostDownloadAsync("File/Download", new { id = fileId }, false);
    }

    public async Task UploadSignedFileAsync(Stream stream, string fileId)
    {
        stream.Position = 0;
        using var content = new MultipartFormDataContent
        {
            { new StringContent(fileId), "id" },
            { new StreamContent(stream), "file", fileId + ".pdf" }
        };
        await ApiClient.PostAsync("File/Upload", content, false);
    }
}
