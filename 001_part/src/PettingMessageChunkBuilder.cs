using UnityEngine;
using Steamworks;
using System;
using System.IO;
using System.Collections.Generic;

/// <summary>
/// <para>
/// Builds message chunks for the petting game mode. Has the option to reuse chunks for efficiency, do not
/// queue a chunk until the Finish function is called - Steam will actually queue the data for the next single frame
/// so data modified before that point will actually arrive through.
/// </para>
/// <para>
/// When you call Finish, the number of messagechunks written to the BinaryWriter
/// will be available, use that to dictate how often you reuse the PacketBuffer. If Steam queues a packet faster than
/// it can be sent out, there will be issues when data gets overwritten. Use the GetAllWriters to get all the
/// PettingWriter objects
/// </para>
/// </summary>
public class PettingMessageChunkBuilder
{
    /// <summary>
    /// Chunk limit in bytes; a single piece bigger than this still goes into one chunk of its own.
    /// </summary>
    const short maxSizePerChunk = 32500; //Steam is rumored to cap out at ~32000, unknown type overhead though.
    /// <summary>
    /// How many buffers in messageBuffer hold finished chunks; Reset sets it to 0 so the buffers
    /// are reused, not reallocated.
    /// </summary>
    int usingMessageBuffers;
    int lastMessageStart;
    int currentMessageCount;

    List<PettingWriter> messageBuffer;
    PettingWriter currentWriter;

    public PettingMessageChunkBuilder() {
        this.currentWriter = new PettingWriter();
        messageBuffer = new List<PettingWriter>();
    }

    public void Reset() {
        this.lastMessageStart = 0;
        this.currentMessageCount = 0;
        this.usingMessageBuffers = 0;
        this.currentWriter.SeekZero();
    }

    public void AddPiece(MemoryStream fromStream) {
        // A piece that would overflow the current chunk first flushes what is already gathered
        // into a pooled buffer.
        if(this.currentWriter.Position + fromStream.Position > maxSizePerChunk) {
            //get new buffer
            usingMessageBuffers += 1;
            if(messageBuffer.Count < usingMessageBuffers) {
                messageBuffer.Add(new PettingWriter());
            }

            //setup for reading
            PettingWriter actualWriter = messageBuffer[usingMessageBuffers - 1];
            actualWriter.SeekZero();

            //write header and transfer data
            actualWriter.Write((int)(currentMessageCount - lastMessageStart));
            actualWriter.Write(currentWriter.backingStream.GetBuffer(), 0, (int)currentWriter.Position);
            currentWriter.SeekZero();
            lastMessageStart = currentMessageCount;
        }
        //copy data
        currentWriter.Write(fromStream.GetBuffer(), 0, (int)fromStream.Position);
        currentMessageCount += 1;
    }

    /// <summary>
    /// Must be called once after the last AddPiece to flush the remaining data, even when nothing
    /// was added, which gives a chunk with a count of 0.
    /// </summary>
    public void Finish() {
            //get new buffer
            usingMessageBuffers += 1;
            if (messageBuffer.Count < usingMessageBuffers) {
                messageBuffer.Add(new PettingWriter());
            }

            //setup for reading
            PettingWriter actualWriter = messageBuffer[usingMessageBuffers - 1];
            actualWriter.SeekZero();

            //write header and transfer data
            actualWriter.Write((int)(currentMessageCount - lastMessageStart));
            actualWriter.Write(currentWriter.backingStream.GetBuffer(), 0, (int)currentWriter.Position);
    }

    public List<PettingWriter> GetAllWriters() {
        // Returns only the buffers used since the last Reset; later entries are kept for reuse.
        return messageBuffer.GetRange(0, usingMessageBuffers);
    }
}
