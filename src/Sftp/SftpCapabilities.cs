using System;
using System.Collections.Generic;

namespace ZaltaBex.Sftp;

/// <summary>
/// 提供 SFTP 功能检测 API
/// 允许应用程序查询服务器支持的特性和扩展
/// </summary>
public sealed class SftpCapabilities
{
    private readonly ISftpSession _session;

    /// <summary>
    /// 协议版本号
    /// </summary>
    public int ProtocolVersion => _session.ProtocolVersion;

    /// <summary>
    /// 是否支持 SFTP v3（最小版本）
    /// </summary>
    public bool SupportsV3 => ProtocolVersion >= 3;

    /// <summary>
    /// 是否支持 SFTP v4（增强特性）
    /// </summary>
    public bool SupportsV4 => ProtocolVersion >= 4;

    /// <summary>
    /// 是否支持 SFTP v5（重命名标志）
    /// </summary>
    public bool SupportsV5 => ProtocolVersion >= 5;

    /// <summary>
    /// 是否支持 SFTP v6（文件锁定）
    /// </summary>
    public bool SupportsV6 => ProtocolVersion >= 6;

    /// <summary>
    /// 是否支持 posix-rename 扩展（可原子替换文件）
    /// </summary>
    public bool SupportsPosixRename => _session.SupportsExtension("posix-rename@openssh.com");

    /// <summary>
    /// 是否支持 statvfs 扩展（查询文件系统统计）
    /// </summary>
    public bool SupportsStatVfs => _session.SupportsExtension("statvfs@openssh.com");

    /// <summary>
    /// 是否支持 fstatvfs 扩展（查询打开文件的文件系统统计）
    /// </summary>
    public bool SupportsFStatVfs => _session.SupportsExtension("fstatvfs@openssh.com");

    /// <summary>
    /// 是否支持硬链接
    /// </summary>
    public bool SupportsHardLink => _session.SupportsExtension("hardlink@openssh.com");

    /// <summary>
    /// 是否支持 fsync（强制同步到磁盘）
    /// </summary>
    public bool SupportsFsync => _session.SupportsExtension("fsync@openssh.com");

    /// <summary>
    /// 是否支持符号链接（通过 SSH_FXP_SYMLINK/READLINK）
    /// </summary>
    public bool SupportsSymlinks => SupportsV3;

    /// <summary>
    /// 是否支持文件类型检测（v4+）
    /// </summary>
    public bool SupportsFileType => SupportsV4;

    /// <summary>
    /// 是否支持所有者/组名称（v4+）
    /// </summary>
    public bool SupportsOwnerGroupNames => SupportsV4;

    /// <summary>
    /// 是否支持创建时间（v4+）
    /// </summary>
    public bool SupportsCreationTime => SupportsV4;

    /// <summary>
    /// 是否支持重命名标志（OVERWRITE/ATOMIC/NATIVE，v5+）
    /// </summary>
    public bool SupportsRenameFlags => SupportsV5;

    /// <summary>
    /// 是否支持文本模式（CRLF/ANSI/默认，v5+）
    /// </summary>
    public bool SupportsTextMode => SupportsV5;

    /// <summary>
    /// 是否支持文件锁定（SSH_FXP_BLOCK/UNBLOCK，v6）
    /// </summary>
    public bool SupportsFileLocking => SupportsV6;

    /// <summary>
    /// 是否支持 SSH_FXP_LINK 操作（v6）
    /// </summary>
    public bool SupportsLinkOperation => SupportsV6;

    internal SftpCapabilities(ISftpSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// 检查是否支持指定的扩展
    /// </summary>
    /// <param name="extensionName">扩展名称</param>
    /// <returns>是否支持</returns>
    public bool SupportsExtension(string extensionName)
    {
        return _session.SupportsExtension(extensionName);
    }

    /// <summary>
    /// 获取指定扩展的版本号
    /// </summary>
    /// <param name="extensionName">扩展名称</param>
    /// <returns>版本号，如果扩展不支持则返回 null</returns>
    public string? GetExtensionVersion(string extensionName)
    {
        return _session.GetExtensionVersion(extensionName);
    }

    /// <summary>
    /// 获取服务器支持的所有扩展
    /// </summary>
    /// <returns>扩展名称和版本号的字典（只读）</returns>
    public IReadOnlyDictionary<string, string> GetSupportedExtensions()
    {
        return _session.GetExtensions();
    }

    /// <summary>
    /// 获取功能摘要
    /// </summary>
    public override string ToString()
    {
        return $"SFTP v{ProtocolVersion} (PosixRename: {SupportsPosixRename}, " +
               $"StatVfs: {SupportsStatVfs}, HardLink: {SupportsHardLink})";
    }
}
