/*
 * Counts done and failed items per step for the current batch under one lock, and derives step
 * progress and completion from those counts. A download failure is added to the done count of all
 * three steps, because that document never reaches signing or upload; a sign failure likewise to
 * the sign and upload steps. Totals come from Initialize.
 * Reset zeroes everything, including the totals.
 */
namespace Application.Workers;

public class ProgressTracker : IProgressTracker
{
    private int _totalDownloaded;
    private int _downloaded;
    private int _downloadFailure;

    private int _totalSigned;
    private int _signed;
    private int _signFailure;

    private int _totalUploaded;
    private int _uploaded;
    private int _uploadFailure;

    /// <summary>
    /// The lock is static, so every instance shares it.
    /// </summary>
    private static readonly object Sync = new();

    public Dictionary<string, (int Done, int Total)> GetProgressSnapshot()
    {
        lock (Sync)
        {
            return new Dictionary<string, (int Done, int Total)>
            {
                // Example: total 3, downloaded 2, one download failure. Download shows (3, 3),
                // sign shows (signed+signFailures+1, 3), and upload shows
                // (uploaded+uploadFailures+signFailures+1, 3).
                ["tai_du_lieu"] = (_downloaded + _downloadFailure, _totalDownloaded),
                ["ky_so"] = (_signed + _signFailure + _downloadFailure, _totalSigned),
                ["gui_file"] = (_uploaded + _uploadFailure + _signFailure + _downloadFailure, _totalUploaded)
            };
        }
    }

    public bool IsCompleted()
    {
        lock (Sync)
        {
            // Using >= means overshooting still counts as complete. With no batch, for example
            // after Reset, every total is zero and nothing is complete.
            return _totalDownloaded > 0 &&
                   _downloaded + _downloadFailure >= _totalDownloaded &&
                   _signed + _signFailure + _downloadFailure >= _totalSigned &&
                   _uploaded + _uploadFailure + _signFailure + _downloadFailure >= _totalUploaded;
        }
    }

    public void Initialize(int totalDownloaded, int totalSigned, int totalUploaded)
    {
        lock (Sync)
        {
            _totalDownloaded = totalDownloaded;
            _downloaded = 0;
            _downloadFailure = 0;

            _totalSigned = totalSigned;
            _signed = 0;
            _signFailure = 0;

            _totalUploaded = totalUploaded;
            _uploaded = 0;
            _uploadFailure = 0;
        }
    }

    public void Reset()
    {
        lock (Sync)
        {
            _totalDownloaded = 0;
            _downloaded = 0;
            _downloadFailure = 0;

            _totalSigned = 0;
            _signed = 0;
            _signFailure = 0;

            _totalUploaded = 0;
            _uploaded = 0;
            _uploadFailure = 0;
        }
    }

    public void IncrementStepProgress(string step, int incrementDone)
    {
        lock (Sync)
        {
            // An unrecognised step name changes nothing.
            switch (step)
            {
                case "tai_du_lieu":
                    _downloaded += incrementDone;
                    break;
                case "ky_so":
                    _signed += incrementDone;
                    break;
                case "gui_file":
                    _uploaded += incrementDone;
                    break;
            }
        }
    }

    public void IncrementFailure(string step, int incrementFailure)
    {
        lock (Sync)
        {
            switch (step)
            {
                case "tai_du_lieu":
                    _downloadFailure += incrementFailure;
                    break;
                case "ky_so":
                    _signFailure += incrementFailure;
                    break;
                case "gui_file":
                    _uploadFailure += incrementFailure;
                    break;
            }
        }
    }
    
    public (int, int) GetSuccessAndFailureCount()
    {
        // Success counts only uploads. Failure combines upload, sign and download failures.
        lock (Sync)
        {
            var success = _uploaded;
            var failure = _uploadFailure + _signFailure + _downloadFailure;
            return (success, failure);
        }
    }
}
