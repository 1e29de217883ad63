/*
 * Adds SemaphoreSlim wait and release helpers that log the given context text through
 * LoggingHelper around each step. The wait helpers log how many callers may still enter, then
 * wait. Release frees the semaphore only when its count is below one, so through it the count does
 * not pass one. TryRelease releases unconditionally and turns failures into a false result.
 */
using System;
using System.Threading.Tasks;
using ZoomIntegration_Part.Utilities;

namespace ZoomIntegration_Part
{
    public static class SemaphoreLogExtension
    {
        public static async Task WaitAsync(this System.Threading.SemaphoreSlim semaphoreSlim, ILogger logger, string contextInfo)
        {
            LoggingHelper.Log(logger, $"{contextInfo} - requesting semaphore. Semaphore count (that may enter): {semaphoreSlim.CurrentCount}");
            await semaphoreSlim.WaitAsync();
            LoggingHelper.Log(logger, $"{contextInfo} - semaphore acquired");
        }

        public static void Wait(this System.Threading.SemaphoreSlim semaphoreSlim, ILogger logger, string contextInfo)
        {
            LoggingHelper.Log(logger, $"{contextInfo} - requesting semaphore. Semaphore count (that may enter): {semaphoreSlim.CurrentCount}");
            semaphoreSlim.Wait();
            LoggingHelper.Log(logger, $"{contextInfo} - semaphore acquired");
        }

        public static int Release(this System.Threading.SemaphoreSlim semaphoreSlim, ILogger logger, string contextInfo)
        {
            int semaphoreCount = 0;
            // The check and the release are one step, so two releases at once free it only once.
            lock (semaphoreSlim)
            {
                // With count 0, Release returns the previous count 0 and the count becomes 1; with
                // count 1 nothing is released and 1 is returned.
                if (semaphoreSlim.CurrentCount < 1)
                {
                    semaphoreCount = semaphoreSlim.Release();
                    LoggingHelper.Log(logger, $"{contextInfo} - semaphore released");
                }
                else
                {
                    LoggingHelper.Log(logger, contextInfo + " - semaphore already released");
                    semaphoreCount = semaphoreSlim.CurrentCount;
                }
            }

            return semaphoreCount;
        }

        public static bool TryRelease(this System.Threading.SemaphoreSlim semaphoreSlim, ILogger logger, string contextInfo)
        {
            try
            {
                // SemaphoreSlim.Release throws SemaphoreFullException when the count would exceed
                // the semaphore's maximum, and ObjectDisposedException after disposal; both land
                // in the catches below.
                int count = semaphoreSlim.Release();
                LoggingHelper.Log(logger, $"{contextInfo} - semaphore released. semaphore count after release: {count}");
                return true;
            }
            catch (ObjectDisposedException)
            {
                LoggingHelper.Log(logger, contextInfo + " - semaphore was disposed during release (expected during disposal)");
                return false;
            }
            catch (System.Threading.SemaphoreFullException)
            {
                LoggingHelper.Log(logger, contextInfo + " - semaphore release would exceed max count (already released)");
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is also logged and reported as false, so release failures
                // reach callers only as the false result.
                LoggingHelper.Log(logger, contextInfo + " - unexpected exception during semaphore release: " + ex.Message);
                return false;
            }
        }
    }
}
