using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace ValraLor.Client.Models;

/// <summary>
/// 房间皮肤静态接口解析出的可运行资产。
/// </summary>
internal sealed record RoomSkinStaticAssets(
    RoomSkinDefinition Definition,
    Dictionary<string, BitmapSource> Images);
