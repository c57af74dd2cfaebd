/*
 * Lends a pooled response buffer to the caller as a ref struct and exposes only its first Length
 * bytes. Dispose hands the pending entry and its generation back to the owning session and clears
 * the fields. A second Dispose on the same instance, or Dispose on a default instance, does
 * nothing.
 */
using System;

namespace LorraLia.CLink.Rpc
{
    public ref struct CLinkRpcResponse
    {
        private CLinkRpcSession? owner;
        private object? pending;
        private byte[]? buffer;
        private int generation;

        internal CLinkRpcResponse(CLinkRpcSession owner, object pending, byte[] buffer, int length, int generation)
        {
            this.owner = owner;
            this.pending = pending;
            this.buffer = buffer;
            this.generation = generation;
            Length = length;
        }

        public int Length { get; }
        public bool IsEmpty => Length == 0;
        /// <summary>
        /// After Dispose, Length keeps its value but Span is empty.
        /// </summary>
        public ReadOnlySpan<byte> Span => buffer is null ? ReadOnlySpan<byte>.Empty : buffer.AsSpan(0, Length);

        public void Dispose()
        {
            if (owner is not null && pending is not null)
                owner.ReturnPooledResponse(pending, generation);
            owner = null;
            pending = null;
            buffer = null;
            generation = 0;
        }
    }
}
