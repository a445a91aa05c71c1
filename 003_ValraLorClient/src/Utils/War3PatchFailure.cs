/*
 * Turns a failure in one War3Patch.mpq update stage into a user-facing message: the failing
 * operation's text plus advice. Cancellation is checked first and reported as a timeout. Download
 * stages then get network advice, and other stages pick advice from the native error code or the
 * exception type.
 */
using System;
using System.IO;
using System.Net.Http;

namespace ValraLor.Client.Utils
{
    internal static class War3PatchFailure
    {
        internal static string Describe(War3PatchStage stage, Exception error, int? nativeError)
        {
            // Any stage without a listed text falls back to a generic "preparing War3Patch.mpq"
            // text.
            var operation = stage switch
            {
                War3PatchStage.ValidateLocal => "读取本地 War3Patch.mpq",
                War3PatchStage.AcquireLock => "获取 War3Patch.mpq 更新锁",
                War3PatchStage.CheckRuntimeUse => "检查魔兽是否正在使用平台资源",
                War3PatchStage.CreateDirectory => "创建 War3Patch.mpq 保存目录",
                War3PatchStage.RequestDownload => "请求下载 War3Patch.mpq",
                War3PatchStage.ReadDownload => "读取 War3Patch.mpq 下载数据",
                War3PatchStage.WriteTemp => "写入或保存 War3Patch.mpq 临时文件",
                War3PatchStage.ValidateTemp => "读取并校验 War3Patch.mpq 临时文件",
                War3PatchStage.ReplaceTarget => "替换本地 War3Patch.mpq",
                War3PatchStage.RecordTarget => "记录 War3Patch.mpq 校验结果",
                _ => "准备 War3Patch.mpq"
            };
            var networkStage = stage is War3PatchStage.RequestDownload or War3PatchStage.ReadDownload;

            // This runs before the stage split, so a cancelled step in any stage reports a timeout
            // rather than a failure.
            if (error is OperationCanceledException)
                return operation + "超时。" + (networkStage
                    ? "请检查网络后重试。"
                    : "请稍后重试；仍失败请联系平台客服反馈。");

            if (networkStage)
                return operation + "失败。" + (error is IOException or HttpRequestException
                    ? "请检查网络后重试。"
                    : "请稍后重试；仍失败请联系平台客服反馈。");

            // Arms are tried top-down, so a listed native code wins over the exception type:
            // WriteTemp with code 112 reports disk-full even if the exception is
            // UnauthorizedAccessException. A null code skips the numeric arms.
            var detail = nativeError switch
            {
                32 or 33 or 1224 => "系统报告文件正在使用，但无法确认是哪个程序。请关闭相关程序后重试。",
                39 or 112 => "磁盘空间不足，请清理相关磁盘后重试。",
                5 => "系统拒绝访问，请检查相关目录或文件权限后重试。",
                _ when error is UnauthorizedAccessException => "系统拒绝访问，请检查相关目录或文件权限后重试。",
                _ => "请稍后重试；仍失败请联系平台客服反馈。"
            };
            return operation + "失败。" + detail;
        }
    }
}
