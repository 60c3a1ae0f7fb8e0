/*
 * Checks that UpdateRunner.Run refuses a handoff ticket placed outside the product profile's
 * Updates folder, or one naming a different product id. A refused ticket must give a non-zero exit
 * code and leave no ".ready" file beside it. The profile is deleted afterwards even if an
 * assertion fails.
 */
using System.Text.Json;
using ZALDEREN.Translator.Updates;

namespace ZALDEREN.Translator.Tests;

public class UpdateRunnerTests
{
    [Fact]
    public void TicketsOutsideTheUpdateFolderOrForAnotherProductAreRefused()
    {
        var product = TestUpdates.Product();
        var folder = Directory.CreateDirectory(Path.Combine(product.Profile, "Updates")).FullName;
        try
        {
            // Writes a handoff JSON with a validly signed release of version 99.0.0, the current
            // process id and the current time. This way only the location or the product id can be
            // the cause of a refusal.
            string Ticket(string directory, string id)
            {
                var path = Path.Combine(directory, "handoff-" + Guid.NewGuid().ToString("N") + ".json");
                var envelope = TestUpdates.Envelope(TestUpdates.Release(id, "99.0.0", [1]));
                File.WriteAllText(path, JsonSerializer.Serialize(new UpdateHandoff(id, Environment.ProcessId, 0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), envelope), UpdateCatalog.Json));
                return path;
            }
            var outside = Ticket(TestUpdates.TemporaryFolder(), product.Id);
            var other = Ticket(folder, "Other.Product");
            Assert.NotEqual(0, UpdateRunner.Run(product, outside));
            Assert.NotEqual(0, UpdateRunner.Run(product, other));
            Assert.False(File.Exists(outside + ".ready"));
            Assert.False(File.Exists(other + ".ready"));
        }
        finally { Directory.Delete(product.Profile, true); }
    }
}
