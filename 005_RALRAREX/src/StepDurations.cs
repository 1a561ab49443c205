/*
 * Times named steps of a job on one stopwatch. Start marks the origin. Each AddStep appends the
 * time since the previous mark to StepDurationsInfo and moves the mark. Stop pauses the clock.
 */
namespace RALRAREX {
    public class StepDurations {
        public double TotalElapsed {
            get { return Stopwatch.Elapsed.TotalMilliseconds; }
        }
        public void Start() {
            Stopwatch.Start();
            LastElapsed = Stopwatch.Elapsed.TotalMilliseconds;
        }
        public void Stop() {
            Stopwatch.Stop();
        }
        public void AddStep(string stepInfo, string stepMoreInfo = null) {
            if (StepDurationsInfo.Length > 0) {
                StepDurationsInfo += "; ";
            }
            // For example, Start at 0 ms and AddStep("load") at 12.5 ms appends "load: 12.50 ms.".
            // A later AddStep("save", "x") at 20 ms appends "; save: 7.50 ms. [x]".
            StepDurationsInfo += stepInfo + ": " + (Stopwatch.Elapsed.TotalMilliseconds - LastElapsed).ToString("0.00") + " ms.";
            if (stepMoreInfo != null) {
                StepDurationsInfo += " [" + stepMoreInfo + "]";
            }
            LastElapsed = Stopwatch.Elapsed.TotalMilliseconds;
        }
        public string StepDurationsInfo = "";

        public System.Diagnostics.Stopwatch Stopwatch = new System.Diagnostics.Stopwatch();
        private double LastElapsed;
    }
}
