/*
 * Turns a count of processed files into at most 99 calls of the advance callback, spread evenly
 * over the expected total. The final step is left to Complete. FileProcessed works under a lock,
 * so it can be called from several threads.
 */
using System;

namespace TormeRa
{
    public class ProgressTracker
    {
        private readonly object _lockObj = new object();
        private int _filesCount;
        private int _processedCount;
        private int _stepsSent;

        private const int MaxSteps = 99;

        private readonly Action _advanceProgressBar;
        private readonly Action _completeProgressBar;

        public int FilesProcessedCount => _processedCount;
        public int TotalFilesToProcess => _filesCount;

        public ProgressTracker(Action advanceProgressBar, Action completeProgressBar)
        {
            _advanceProgressBar = advanceProgressBar;
            _completeProgressBar = completeProgressBar;
        }

        /// <summary>
        /// Initialize and Reset run without the lock, so call them before any file is reported.
        /// </summary>
        public void Initialize(int filesCount)
        {
            _filesCount = filesCount;
            _processedCount = 0;
            _stepsSent = 0;
        }

        public void FileProcessed()
        {
            lock (_lockObj)
            {
                _processedCount++;

                // Without a known total the count still rises, but no step is sent.
                if (_filesCount <= 0)
                    return;

                // With 200 files, the third call gives 3*99/200 = 1, so one step is sent. The long
                // cast keeps the product from overflowing.
                int currentStep = (int)((long)_processedCount * MaxSteps / _filesCount);
                // Calls past the expected total stay at 99 and so advance nothing.
                if (currentStep > MaxSteps)
                    currentStep = MaxSteps;

                int stepsToAdvance = currentStep - _stepsSent;
                for (int i = 0; i < stepsToAdvance; i++)
                {
                    _advanceProgressBar?.Invoke();
                }

                _stepsSent = currentStep;
            }
        }

        public void Complete()
        {
            _completeProgressBar?.Invoke();
        }

        public void Reset()
        {
            _processedCount = 0;
            _filesCount = 0;
            _stepsSent = 0;
        }
    }
}
