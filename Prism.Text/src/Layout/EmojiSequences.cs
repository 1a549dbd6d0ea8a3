using System;
using System.Collections.Generic;

namespace Prism.Text.Layout;

/// <summary>A run of codepoints that TR#51 treats as a single emoji.</summary>
/// <param name="Start">First codepoint index.</param>
/// <param name="End">One past the last codepoint index.</param>
/// <param name="EmojiPresentation">
/// Whether the match should use the colour font. Flag pairs, VS16 sequences,
/// keycaps without VS15, multi-element ZWJ sequences and sequences with a skin
/// tone or tag flag are <see langword="true"/>; a single element followed by
/// VS15 is <see langword="false"/>; other single-element matches defer to
/// <see cref="EmojiData.IsEmojiPresentation"/>.
/// </param>
internal readonly record struct EmojiSequence(int Start, int End, bool EmojiPresentation);

/// <summary>
/// The TR#51 emoji sequence parser: regional-indicator pairs, keycaps, ZWJ
/// sequences, VS15/VS16, skin-tone modifiers and tag flags.
/// </summary>
internal static class EmojiSequences
{
	public const int Zwj = 0x200D;
	public const int Vs15 = 0xFE0E;
	public const int Vs16 = 0xFE0F;
	public const int Keycap = 0x20E3;
	public const int CancelTag = 0xE007F;

	public static bool IsRegionalIndicator(int cp) => cp is >= 0x1F1E6 and <= 0x1F1FF;
	public static bool IsModifier(int cp) => cp is >= 0x1F3FB and <= 0x1F3FF;
	public static bool IsTag(int cp) => cp is >= 0xE0020 and <= 0xE007E;
	private static bool IsKeycapBase(int cp) => cp is (>= '0' and <= '9') or '#' or '*';

	/// <summary>
	/// ASCII is excluded so letters and digits never start an element; keycap bases take their own
	/// branch.
	/// </summary>
	private static bool IsElementStart(int cp) =>
		(cp >= 0x80 && (EmojiData.IsEmoji(cp) || EmojiData.IsExtendedPictographic(cp))) ||
		IsKeycapBase(cp);

	public static List<EmojiSequence> Find(ReadOnlySpan<int> cps)
	{
		var result = new List<EmojiSequence>();

		for (int i = 0; i < cps.Length; )
		{
			int cp = cps[i];

			if (IsRegionalIndicator(cp))
			{
				// An unpaired regional indicator still forms a one-codepoint match, and a run of
				// four forms two pairs, not overlapping ones.
				int end = i + 1 < cps.Length && IsRegionalIndicator(cps[i + 1]) ? i + 2 : i + 1;
				result.Add(new EmojiSequence(i, end, true));
				i = end;
			}
			else if (IsKeycapBase(cp))
			{
				int j = i + 1, selector = 0;
				// A selector is consumed before checking for the keycap, so "1", VS15, U+20E3 is a
				// three-codepoint match with text presentation.
				if (j < cps.Length && cps[j] is Vs15 or Vs16) selector = cps[j++];
				if (j < cps.Length && cps[j] == Keycap)
				{
					result.Add(new EmojiSequence(i, j + 1, selector != Vs15));
					i = j + 1;
				}
				else if (selector == Vs16)
				{
					// An orphan base + VS16 is consumed as a two-codepoint sequence.
					result.Add(new EmojiSequence(i, j, true));
					i = j;
				}
				else i++;
			}
			else if (!IsElementStart(cp))
			{
				i++;
			}
			else
			{
				int start = i, selector, count = 1;
				bool decorated;
				i = Element(cps, i, out selector, out decorated);
				// A ZWJ joins only when an element start follows; a keycap base never joins, and a
				// trailing ZWJ is left outside the match. Only the first element's selector and
				// decoration are kept.
				while (i + 1 < cps.Length && cps[i] == Zwj && IsElementStart(cps[i + 1]) && !IsKeycapBase(cps[i + 1]))
				{
					i = Element(cps, i + 1, out _, out _);
					count++;
				}
				// Order matters: VS15 yields text presentation only for a lone undecorated
				// element, so a VS15 on a multi-element or decorated match still gives true.
				bool emojiPresentation = selector switch
				{
					Vs15 when count == 1 && !decorated => false,
					Vs16 => true,
					_ when count > 1 || decorated => true,
					_ => EmojiData.IsEmojiPresentation(cp),
				};
				result.Add(new EmojiSequence(start, i, emojiPresentation));
			}
		}
		return result;
	}

	// One element: [base][VS15|VS16][modifier], where the modifier only attaches
	// to a modifier-capable base, or [base][VS15|VS16] followed by a tag sequence.
	private static int Element(ReadOnlySpan<int> cps, int i, out int selector, out bool decorated)
	{
		int cp = cps[i++];
		selector = 0;
		decorated = false;
		if (i < cps.Length && cps[i] is Vs15 or Vs16)
			selector = cps[i++];
		// A modifier after a non-base stays outside the element; a modifier after a modifier is
		// absorbed, so two tones in a row form one element.
		if (i < cps.Length && IsModifier(cps[i]) && (EmojiData.IsEmojiModifierBase(cp) || IsModifier(cp)))
		{
			i++;
			decorated = true;
		}
		else if (i < cps.Length && IsTag(cps[i]))
		{
			// Tag flag: tag characters terminated by CANCEL TAG.
			int j = i;
			while (j < cps.Length && IsTag(cps[j])) j++;
			// Without CANCEL TAG the tags are not consumed and the element ends before them.
			if (j < cps.Length && cps[j] == CancelTag)
			{
				i = j + 1;
				decorated = true;
			}
		}
		return i;
	}
}
