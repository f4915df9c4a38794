using System.Collections.Generic;

namespace Obrinex.Chemometrics.IO.Toolchain;

/// <summary>
/// Collector serves as data source for a toolchain and asks for data when
/// it is queried for the next item. If the collector does not have more
/// data samples, Collector waits until more data become available or until
/// Collector is flushed.
/// </summary>
public class Collector<S> : Selector<S, string>
{
    /// <summary>
    /// Ctor.
    /// </summary>
    public Collector() : base(1, false)
    {
        // A collector has nothing to eliminate, so it starts with its jobs marked finished. Items
        // reach SelectedItems only through Add and AddRange.
        this.JobsFinished = true;
    }

    /// <summary>
    /// Adds one or more items to the toolchain for subsequent processing.
    /// </summary>
    /// <param name="item">Sample(s) to add</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="item"/> is <c>null</c> (<c>Nothing</c> in Visual Basic)</exception>
    public void Add(S item)
    {
        // Items go straight into SelectedItems. No elimination step sees them.
        this.SelectedItems.Add(item);
    }

    /// <summary>
    /// Adds one or more items to the toolchain for subsequent processing.
    /// </summary>
    /// <param name="items">Sample(s) to add</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="items"/> is <c>null</c> (<c>Nothing</c> in Visual Basic)</exception>
    public void AddRange(IEnumerable<S> items)
    {
        // Items are added in the order the sequence yields them.
        this.SelectedItems.AddRange(items);
    }

    /// <summary>
    /// A collector eliminates nothing: every added item is selected as it is added.
    /// </summary>
    protected override void Eliminate()
    {
    }
}
