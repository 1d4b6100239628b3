/*
 * Notification kinds with explicit numeric values, so members can be declared out of numeric order
 * without their numbers changing; values 0 through 33 are each used exactly once.
 */
namespace FiddlerBackend.Contracts
{
    public enum NotificationType
    {
        SnapshotCreated = 0,
        SnapshotDeleted = 1,
        SnapshotShared = 2,
        SnapshotUnshared = 3,
        SnapshotUpdated = 4,
        SnapshotNameUpdated = 5,
        SnapshotDescriptionUpdated = 6,
        /// <summary>
        /// Grouped with the snapshot members, yet its value, 32, falls between the account values
        /// 31 and 33.
        /// </summary>
        SnapshotPasswordUpdated = 32,
        RuleSetShared = 7,
        RuleSetUnshared = 8,
        ComposerCollectionShared = 9,
        ComposerCollectionUnshared = 10,
        ComposerCollectionNameUpdated = 11,
        ComposerCollectionDeleted = 12,
        ComposerCollectionRequestDeleted = 13,
        ComposerCollectionRequestMoved = 14,
        ComposerCollectionRequestUpdated = 15,
        ComposerCollectionRequestCreated = 16,
        ComposerCollectionFolderDeleted = 17,
        ComposerCollectionFolderMoved = 18,
        ComposerCollectionFolderNameUpdated = 19,
        ComposerCollectionFolderCreated = 20,
        AccountActivated = 21,
        AccountDeactivated = 22,
        /// <summary>
        /// Account values 30, 31 and 33 surround SnapshotPasswordUpdated's 32; the next unused
        /// value is 34.
        /// </summary>
        AccountCancelled = 30,
        AccountResumed = 31,
        AccountUpgraded = 33,
        RuleSetDeleted = 23,
        CommentInSnapshotReplyCreated = 24,
        CommentInSnapshotCreated = 25,
        CommentInSnapshotUpdated = 26,
        CommentInSnapshotReplyUpdated = 27,
        CommentInSnapshotDeleted = 28,
        CommentInSnapshotReplyDeleted = 29,
    }
}
