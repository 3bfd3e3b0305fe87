/*
 * Chooses whether cloning skips or copies associations; SkipAssociations is the default.
 */
using System.ServiceModel;

namespace Helpers.Data.Linq
{
    public enum CloneBehavior
    {
        SkipAssociations,
        CopyAssociations
    }

}
