/*
 * Bridges checkpoint graph nodes to live objects for one schema. An adapter recognizes instances,
 * reads readonly fields for comparison, may allocate new instances, and writes fields. Writes go
 * through a prepared-write object, so a plan can build all of them before applying any.
 */
using System;
using System.Collections.Generic;

namespace PeakPacketReplay.Core;

public interface ICheckpointGraphPreparedWrite
{
    void Apply();
}

public abstract class CheckpointGraphAdapter
{
    protected CheckpointGraphAdapter(CheckpointGraphSchema schema) => Schema = schema;
    public CheckpointGraphSchema Schema { get; }
    /// <summary>
    /// Allocation is opt-in. With CanAllocate false, preparation fails for any node that is neither
    /// natively bound nor reached through a readonly field.
    /// </summary>
    public virtual bool CanAllocate => false;
    public abstract bool IsInstance(object target);
    public virtual object Allocate() => throw new InvalidOperationException("Explicit allocation adapter required.");
    public abstract CheckpointGraphLiveValue ReadReadOnlyField(object target, int fieldIndex);
    public virtual bool Validate(object target, IReadOnlyList<CheckpointGraphResolvedValue> values, out string reason) { reason = ""; return true; }
    public virtual IEnumerable<CheckpointGraphOperation> WriteDependencies(int fieldIndex, CheckpointGraphValue value, CheckpointGraphDocument document) => [];
    public virtual ICheckpointGraphPreparedWrite PrepareWrite(object target, int fieldIndex, CheckpointGraphResolvedValue value) => new Write(this, target, fieldIndex, value);
    public abstract void WriteField(object target, int fieldIndex, CheckpointGraphResolvedValue value);
    private sealed class Write(CheckpointGraphAdapter adapter, object target, int field, CheckpointGraphResolvedValue value) : ICheckpointGraphPreparedWrite
    {
        public void Apply() => adapter.WriteField(target, field, value);
    }
}
