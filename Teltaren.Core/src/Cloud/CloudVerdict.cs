/*
 * Possible verdicts a cloud lookup can give a file, from Unknown to Malicious.
 */
namespace Teltaren.Core.Cloud;

public enum CloudVerdict
{
    Unknown,
    Clean,
    PotentiallyUnwanted,
    Malicious,
}
