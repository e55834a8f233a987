/*
 * Publishes per-instance Windows performance counters for a queue: enqueue and dequeue rates,
 * current depth, and average time per dequeued item. The static constructor creates the
 * multi-instance category once if it is absent. Each object then opens writable counters for one
 * instance name, and callers report events through CountEnqueue and CountDequeue. Every counter is
 * disposed together when the object is disposed or finalized.
 */
namespace SeltaNo.Shared
{
using System;
using System.Diagnostics;

public class BravaTiaPerformanceCounters : IDisposable
{
    #region Constants

    private const string CategoryName = "BravaTia";

    private const string EnqueueRateName = "Enqueue items/sec";

    private const string DequeueRateName = "Dequeue items/sec";

    private const string QueueDepthName = "Queue Depth";

    private const string AvgOperationDuration = "Average Operation Duration";

    private const string AvgOperationDurationBase = "Average Operation Duration Base";

    #endregion

    #region Fields

    private readonly PerformanceCounter _avgOpDuration;

    private readonly PerformanceCounter _avgOpDurationBase;

    private readonly PerformanceCounter _enqueueRate;

    private readonly PerformanceCounter _dequeueRate;

    private readonly PerformanceCounter _queueDepth;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// Runs once per process before first use; when the category already exists nothing is created,
    /// so a category registered earlier with a different counter set is left unchanged.
    /// </summary>
    static BravaTiaPerformanceCounters()
    {
        if (PerformanceCounterCategory.Exists(CategoryName))
        {
            return;
        }

        // The AverageBase entry must come straight after its AverageTimer32 entry in this
        // collection, because the timer counter divides by the base counter that follows it.
        var counters = new CounterCreationDataCollection
                           {
                               new CounterCreationData(
                                   EnqueueRateName,
                                   "Rate of enqueued items per second",
                                   PerformanceCounterType.RateOfCountsPerSecond32),
                               new CounterCreationData(
                                   DequeueRateName,
                                   "Rate of dequeued items per second",
                                   PerformanceCounterType.RateOfCountsPerSecond32),
                               new CounterCreationData(
                                   AvgOperationDuration,
                                   "Average duration for each operation",
                                   PerformanceCounterType.AverageTimer32),
                               new CounterCreationData(
                                   AvgOperationDurationBase,
                                   "Average duration base for each operation",
                                   PerformanceCounterType.AverageBase),
                               new CounterCreationData(
                                   QueueDepthName,
                                   "Total number of items waiting in queue",
                                   PerformanceCounterType.NumberOfItems32)
                           };

        PerformanceCounterCategory.Create(
            CategoryName, "BravaTia Performance Counters", PerformanceCounterCategoryType.MultiInstance, counters);
    }

    public BravaTiaPerformanceCounters(string instanceName)
    {
        // Passing false for readOnly opens each counter for writing under the given instance name,
        // which keeps several queues apart within the same category.
        _enqueueRate = new PerformanceCounter(CategoryName, EnqueueRateName, instanceName, false);
        _dequeueRate = new PerformanceCounter(CategoryName, DequeueRateName, instanceName, false);
        _avgOpDuration = new PerformanceCounter(CategoryName, AvgOperationDuration, instanceName, false);
        _avgOpDurationBase = new PerformanceCounter(
            CategoryName, AvgOperationDurationBase, instanceName, false);
        _queueDepth = new PerformanceCounter(CategoryName, QueueDepthName, instanceName, false);

        // Depth is a running total, so it is reset when the instance is opened rather than carried
        // over from an earlier run with the same name.
        _queueDepth.RawValue = 0;
    }

    ~BravaTiaPerformanceCounters()
    {
        Dispose(false);
    }

    #endregion

    #region Public Methods and Operators

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void CountEnqueue()
    {
        _enqueueRate.Increment();
        _queueDepth.Increment();
    }

    /// <summary>
    /// elapsedTicks is read as ticks of the high-resolution timer, such as Stopwatch ticks. For
    /// example, three dequeues totalling 30000 ticks at a frequency of 10000000 give 0.003 s over 3
    /// base counts, shown as a 1 ms average.
    /// </summary>
    public void CountDequeue(long elapsedTicks)
    {
        _dequeueRate.Increment();
        _queueDepth.Decrement();
        _avgOpDuration.IncrementBy(elapsedTicks);
        _avgOpDurationBase.Increment();
    }

    #endregion

    protected virtual void Dispose(bool disposing)
    {
        this._enqueueRate.Dispose();
        this._dequeueRate.Dispose();
        this._avgOpDuration.Dispose();
        this._avgOpDurationBase.Dispose();
        this._queueDepth.Dispose();
    }
}
}
