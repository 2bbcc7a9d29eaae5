/*
 * Enum listing the three startup scopes: User, Machine and Folder.
 */
namespace GalteLix.Core;

public enum StartupScope { User, Machine, Folder }
