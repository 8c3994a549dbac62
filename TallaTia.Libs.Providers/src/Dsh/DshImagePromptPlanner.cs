/*
 * Splits chat image attachments between inline ACP image blocks and a text manifest appended to
 * the prompt. Plan checks each attachment against connection support, media type, and size and
 * count limits. It also prepares a fallback in which every attachment goes to the manifest. A
 * caller can pass an error message to IsInlineImageRejection to decide whether to switch to that
 * fallback.
 */
using TallaTia.Libs.Core.Acp;

namespace TallaTia.Libs.Providers.Dsh;

internal static class DshImagePromptPlanner
{
    internal const string ManifestHeader = "Chat image attachments that could not be sent inline are available on the local filesystem:";
    private const string InlineNotAdvertisedMessage = "inline image prompts were not advertised";

    public static DshImagePromptPlan Plan(
        string prompt,
        IReadOnlyList<DshImageAttachment> attachments,
        IReadOnlyList<string> extraManifestRows,
        bool connectionSupportsImages)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        ArgumentNullException.ThrowIfNull(extraManifestRows);

        var inlineBlocks = new List<AcpImageBlock>();
        var items = new List<DshImageDeliveryItem>(attachments.Count);
        // Extra rows come first, ahead of any attachment rows, in both the main and the fallback
        // manifest.
        var manifestRows = new List<string>(extraManifestRows);
        long inlineBytes = 0;

        foreach (var attachment in attachments)
        {
            // Only inlined images count toward the limits, so a rejected image does not stop a
            // later, smaller one from being inlined.
            var reason = DecideReason(attachment, connectionSupportsImages, inlineBlocks.Count, inlineBytes);
            var inlined = reason is null;
            items.Add(new DshImageDeliveryItem(
                attachment.ImageId,
                attachment.MediaType,
                attachment.Bytes.Length,
                inlined,
                reason));

            if (inlined)
            {
                inlineBlocks.Add(new AcpImageBlock(attachment.MediaType, Convert.ToBase64String(attachment.Bytes)));
                inlineBytes += attachment.Bytes.Length;
            }
            else
            {
                manifestRows.Add(attachment.ManifestLine);
            }
        }

        // The fallback covers every attachment regardless of the first pass, marking each one
        // InlineRejected.
        var inlineRejectedManifestRows = new List<string>(extraManifestRows);
        inlineRejectedManifestRows.AddRange(attachments.Select(attachment => attachment.ManifestLine));
        var inlineRejectedItems = attachments
            .Select(attachment => new DshImageDeliveryItem(
                attachment.ImageId,
                attachment.MediaType,
                attachment.Bytes.Length,
                false,
                DshImageDeliveryReasons.InlineRejected))
            .ToArray();

        return new DshImagePromptPlan(
            AppendManifest(prompt, manifestRows),
            inlineBlocks,
            items,
            AppendManifest(prompt, inlineRejectedManifestRows),
            inlineRejectedItems);
    }

    public static bool IsInlineImageRejection(string errorMessage)
    {
        // Both substrings must appear, ignoring case; -32602 is the JSON-RPC invalid-params code.
        return errorMessage.Contains("with code -32602", StringComparison.OrdinalIgnoreCase)
               && errorMessage.Contains(InlineNotAdvertisedMessage, StringComparison.OrdinalIgnoreCase);
    }

    private static string? DecideReason(
        DshImageAttachment attachment,
        bool connectionSupportsImages,
        int inlineCount,
        long inlineBytes)
    {
        // Checks run in this order, so on an unadvertised connection every image reports
        // ConnectionNotAdvertised before its media type or size is examined.
        if (!connectionSupportsImages)
        {
            return DshImageDeliveryReasons.ConnectionNotAdvertised;
        }

        if (!AcpImageInputLimits.IsAllowedMediaType(attachment.MediaType))
        {
            return DshImageDeliveryReasons.UnsupportedMediaType;
        }

        // Limits are 5,242,880 bytes (5 MiB) per image, ten inline images, and 20,971,520 bytes
        // (20 MiB) in total. For example, with six 4 MiB images the first five are inlined,
        // reaching exactly 20 MiB, and the sixth gets TotalSizeLimit.
        if (attachment.Bytes.Length > 5242880L)
        {
            return DshImageDeliveryReasons.ImageTooLarge;
        }

        if (inlineCount >= 10)
        {
            return DshImageDeliveryReasons.ImageCountLimit;
        }

        return inlineBytes + attachment.Bytes.Length > 20971520L
            ? DshImageDeliveryReasons.TotalSizeLimit
            : null;
    }

    private static string AppendManifest(string prompt, IReadOnlyList<string> rows)
    {
        // With no rows the prompt is returned untouched; otherwise trailing whitespace is trimmed
        // and a blank line separates the prompt from the header and its rows.
        if (rows.Count == 0)
        {
            return prompt;
        }

        var manifest = string.Join(Environment.NewLine, new[] { ManifestHeader }.Concat(rows));
        return prompt.TrimEnd() + Environment.NewLine + Environment.NewLine + manifest;
    }
}
