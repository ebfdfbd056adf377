/*
 * Checks AuditChain. Link gives each entry a sequence number and chains it to the hash of the
 * entry before it. FindFirstBrokenEntry reports the sequence of the first entry that no longer
 * fits, and ComputeHash reads a timestamp with no kind as UTC. Chain links every entry before it
 * is appended, so each link sees its true predecessor.
 */
using App.Core.Audit;

namespace App.Tests.Core;

public class AuditChainTests
{
    private static List<AuditLogEntry> Chain(int count)
    {
        var entries = new List<AuditLogEntry>();
        for (var i = 0; i < count; i++)
        {
            var entry = new AuditLogEntry
            {
                Timestamp = new DateTime(2026, 3, 1, 12, i, 0, DateTimeKind.Utc), Action = AuditActions.DocumentFinalized,
                EntityType = "Document", EntityId = Guid.NewGuid(), Summary = $"RE-{i}",
            };
            // LastOrDefault is null for the first entry. The test below expects that entry to get
            // sequence 1 and GenesisHash as its previous hash.
            AuditChain.Link(entry, entries.LastOrDefault());
            entries.Add(entry);
        }
        return entries;
    }

    [Fact]
    public void Linked_entries_verify()
    {
        var chain = Chain(3);
        Assert.Equal([1L, 2L, 3L], chain.Select(e => e.Sequence));
        Assert.Equal(AuditChain.GenesisHash, chain[0].PreviousHash);
        Assert.Equal(chain[1].Hash, chain[2].PreviousHash);
        Assert.Null(AuditChain.FindFirstBrokenEntry(chain));
        Assert.Null(AuditChain.FindFirstBrokenEntry([]));
    }

    [Fact]
    public void Edited_removed_or_unlinked_entries_break_the_chain_where_they_stand()
    {
        var edited = Chain(3);
        edited[1].Summary = "RE-X";
        Assert.Equal(2L, AuditChain.FindFirstBrokenEntry(edited));

        var removed = Chain(3);
        removed.RemoveAt(1);
        // After entry 2 is removed, entry 3 stands in second place, and the chain is reported
        // broken at sequence 2.
        Assert.Equal(2L, AuditChain.FindFirstBrokenEntry(removed));

        var swapped = Chain(3);
        (swapped[1], swapped[2]) = (swapped[2], swapped[1]);
        Assert.Equal(2L, AuditChain.FindFirstBrokenEntry(swapped));

        // A single entry that was never linked is already broken at sequence 1.
        Assert.Equal(1L, AuditChain.FindFirstBrokenEntry([new AuditLogEntry { Sequence = 1 }]));
    }

    [Fact]
    public void Hash_reads_a_timestamp_without_kind_as_utc()
    {
        var utc = Chain(1)[0];
        var unspecified = new AuditLogEntry
        {
            Sequence = 1, Timestamp = DateTime.SpecifyKind(utc.Timestamp, DateTimeKind.Unspecified), Action = utc.Action,
            EntityType = utc.EntityType, EntityId = utc.EntityId, Summary = utc.Summary, PreviousHash = utc.PreviousHash,
        };
        Assert.Equal(utc.Hash, AuditChain.ComputeHash(unspecified));
    }
}
