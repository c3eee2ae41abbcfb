/*
 * Builds scanner tags from a tag descriptor and a channel. The channel must be non-null and a
 * scanner channel, and the tag kind must be blank, "Unknown" or "STR", compared without case. The
 * access mode, taken from the descriptor or else searched from the parent, must be RO. Every other
 * case throws. A passing descriptor yields a tag bound to that channel, with a container made from
 * the parent.
 */
using System;

namespace Brabevik.Tags.UsbKeyboardCodeScanners;

public class UsbKeyboardCodeScannerTagBuilder : TagBuilderBase
{
    protected override ITag Fallback(ITagChannel channel)
    {
        if (channel is null)
        {
            throw new Exception($"测点({this.Name})未配置通道({TagDescriptor.TagName})");
        }
        var tagKind = this.TagDescriptor.TagKind;
        if (string.IsNullOrEmpty(tagKind) || string.Compare(tagKind, "Unknown", ignoreCase: true) == 0 || string.Compare(tagKind, "STR", ignoreCase: true) == 0)
        {
            if (channel is not UsbKeyboardCodeScannerTagChannel thisChannel)
            {
                throw new InvalidCastException($"测点({this.Name})当前通道必须是{nameof(UsbKeyboardCodeScannerTagChannel)}！实际={channel.GetType()}");
            }
            // The builder must have a Parent here: it supplies the fallback access mode and,
            // below, the tag's container.
            TagAccessMode accessMode = this.TagDescriptor.AccessMode ?? this.Parent!.SearchAccessMode();
            {
                if (accessMode == TagAccessMode.RO)
                {
                    return new UsbKeyboardCodeScannerTag(this.TagDescriptor, thisChannel, TagContainer.From(Parent!));
                }
                else
                {
                    throw new InvalidOperationException($"USB键盘输入型扫码枪测点({this.Name})只支持(RO|WO)访问，当前模式={accessMode}！");
                }
            }
        }
        else
        {
            throw new NotImplementedException($"USB键盘输入型扫码枪测点({this.Name})不支持测点类型({tagKind})！");
        }
    }
}
