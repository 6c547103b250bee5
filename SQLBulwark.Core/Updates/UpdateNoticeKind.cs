/*
 * Names two kinds of update notice: NewVersion and Ratchet.
 */
namespace SQLBulwark.Core.Updates;

public enum UpdateNoticeKind { NewVersion, Ratchet }
