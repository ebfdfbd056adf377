/*
 * Declares three outcomes of a database upgrade: already current, newly created, or upgraded.
 */
namespace App.Data;

public enum DatabaseUpgradeOutcome
{
    UpToDate,
    Created,
    Upgraded
}
