/*
 * Serves a fixed table of text entries packed into one UTF-8 byte array, decoding each entry only
 * on its first request and reusing the result afterwards. Each numbered getter carries three
 * numbers of its own: a cache slot, a byte offset and a byte length. It reads its slot in
 * StringCache and, only while that slot is null, passes the three numbers to DecodeString, which
 * decodes the byte range, stores the string in the slot and returns it. StringBytes and
 * StringCache are shared static state and must both be assigned before the first getter runs.
 * Entries sit back to back, so each offset equals the previous entry's offset plus its length.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Resources
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringResources
    {
        /// <summary>
        /// Holds every entry's bytes end to end, with no separators or length prefixes, so the
        /// getters' offset and length pairs are the only record of where each entry begins and
        /// ends. The highest range read is slot 353 at offset 12826 with 2 bytes, so the array
        /// needs at least 12828 bytes or the last getters throw on a cache miss. The StructLayout
        /// attribute on the class governs instance layout and marshaling, and both fields here are
        /// static, so they are not part of any instance layout.
        /// </summary>
        internal static byte[] StringBytes;
        /// <summary>
        /// One slot per getter, indexed 0 through 353, so it needs at least 354 elements. A null
        /// slot means that entry has not been decoded yet. Each getter reads its slot before
        /// anything else, so a null array makes every getter throw NullReferenceException, and a
        /// shorter array makes the higher-numbered getters throw IndexOutOfRangeException.
        /// Assigning a new array filled with nulls makes every entry decode again on its next
        /// request, while StringBytes stays as it is.
        /// </summary>
        internal static string[] StringCache;

        /// <summary>
        /// Turns one byte range into a string, caches it under index and returns it. Offset and
        /// length count bytes, not characters. A character that UTF-8 writes in three bytes becomes
        /// one char, and a four-byte character becomes a surrogate pair of two chars, so the
        /// string's Length can be smaller than length. For example, a 3-byte range holding one
        /// three-byte character decodes to a string of Length 1. The index argument must be the
        /// caller's own slot; a mismatched index would store this text in another getter's slot,
        /// and that getter would then return it without decoding.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Encoding.UTF8 substitutes U+FFFD for malformed sequences instead of throwing. A
            // range that starts or ends in the middle of a multi-byte character therefore still
            // decodes, but with replacement characters at the cut. A null StringBytes throws
            // ArgumentNullException. A range that reaches past the end of the array throws
            // ArgumentOutOfRangeException before the store below runs, so the slot stays null and
            // the next call tries to decode again.
            string value = Encoding.UTF8.GetString(StringBytes, offset, length);
            // The store comes after decoding and takes no lock. If two threads miss the same slot
            // at the same moment, both decode the same bytes and both store, and the later store
            // replaces the earlier one. Each of those callers gets the string it decoded itself.
            // Every caller that comes after the store gets the one cached instance.
            StringCache[index] = value;
            // Returning the local instead of reading the slot again gives the caller this call's
            // result even if another thread has written the same slot in the meantime.
            return value;
        }

        /// <summary>
        /// First entry: slot 0, bytes 0 through 29. The ?? operator calls DecodeString only while
        /// the slot is null, so once the entry is cached this getter is a single array read. Every
        /// getter below follows the same pattern with its own slot, offset and length. The getters
        /// are public, but the class is internal, so code outside the assembly cannot call them.
        /// </summary>
        public static string GetString0() => StringCache[0] ?? DecodeString(0, 0, 30);
        /// <summary>
        /// The packing rule, traced: entry 0 starts at 0 and takes 30 bytes, so entry 1 starts at 0
        /// + 30 = 30. Its 28 bytes run through 57, and entry 2 starts at 58. Changing one entry's
        /// length means shifting the offset of every later entry by the same amount.
        /// </summary>
        public static string GetString1() => StringCache[1] ?? DecodeString(1, 30, 28);
        /// <summary>
        /// Offset 58 is 30 + 28, the end of entry 1. These 33 bytes run through 90, which puts
        /// entry 3 at 91.
        /// </summary>
        public static string GetString2() => StringCache[2] ?? DecodeString(2, 58, 33);
        public static string GetString3() => StringCache[3] ?? DecodeString(3, 91, 15);
        /// <summary>
        /// Starts at 106, which is 91 + 15 from entry 3. Its 68 bytes place entry 5 at 106 + 68 =
        /// 174.
        /// </summary>
        public static string GetString4() => StringCache[4] ?? DecodeString(4, 106, 68);
        public static string GetString5() => StringCache[5] ?? DecodeString(5, 174, 18);
        public static string GetString6() => StringCache[6] ?? DecodeString(6, 192, 31);
        public static string GetString7() => StringCache[7] ?? DecodeString(7, 223, 30);
        public static string GetString8() => StringCache[8] ?? DecodeString(8, 253, 46);
        public static string GetString9() => StringCache[9] ?? DecodeString(9, 299, 31);
        public static string GetString10() => StringCache[10] ?? DecodeString(10, 330, 87);
        /// <summary>
        /// At 129 bytes, entry 11 spans bytes 417 through 545 and is the longest range among the
        /// first twenty entries. Entry 12 begins at 417 + 129 = 546.
        /// </summary>
        public static string GetString11() => StringCache[11] ?? DecodeString(11, 417, 129);
        public static string GetString12() => StringCache[12] ?? DecodeString(12, 546, 72);
        public static string GetString13() => StringCache[13] ?? DecodeString(13, 618, 17);
        public static string GetString14() => StringCache[14] ?? DecodeString(14, 635, 39);
        public static string GetString15() => StringCache[15] ?? DecodeString(15, 674, 36);
        public static string GetString16() => StringCache[16] ?? DecodeString(16, 710, 52);
        public static string GetString17() => StringCache[17] ?? DecodeString(17, 762, 37);
        public static string GetString18() => StringCache[18] ?? DecodeString(18, 799, 23);
        public static string GetString19() => StringCache[19] ?? DecodeString(19, 822, 16);
        public static string GetString20() => StringCache[20] ?? DecodeString(20, 838, 51);
        public static string GetString21() => StringCache[21] ?? DecodeString(21, 889, 64);
        public static string GetString22() => StringCache[22] ?? DecodeString(22, 953, 55);
        public static string GetString23() => StringCache[23] ?? DecodeString(23, 1008, 50);
        public static string GetString24() => StringCache[24] ?? DecodeString(24, 1058, 18);
        public static string GetString25() => StringCache[25] ?? DecodeString(25, 1076, 35);
        /// <summary>
        /// Starts at 1111, which is 1076 + 35 from entry 25. Its 97 bytes end where entry 27
        /// begins, at 1208.
        /// </summary>
        public static string GetString26() => StringCache[26] ?? DecodeString(26, 1111, 97);
        public static string GetString27() => StringCache[27] ?? DecodeString(27, 1208, 31);
        public static string GetString28() => StringCache[28] ?? DecodeString(28, 1239, 33);
        public static string GetString29() => StringCache[29] ?? DecodeString(29, 1272, 35);
        public static string GetString30() => StringCache[30] ?? DecodeString(30, 1307, 30);
        public static string GetString31() => StringCache[31] ?? DecodeString(31, 1337, 22);
        public static string GetString32() => StringCache[32] ?? DecodeString(32, 1359, 26);
        public static string GetString33() => StringCache[33] ?? DecodeString(33, 1385, 73);
        public static string GetString34() => StringCache[34] ?? DecodeString(34, 1458, 55);
        public static string GetString35() => StringCache[35] ?? DecodeString(35, 1513, 29);
        public static string GetString36() => StringCache[36] ?? DecodeString(36, 1542, 19);
        public static string GetString37() => StringCache[37] ?? DecodeString(37, 1561, 47);
        public static string GetString38() => StringCache[38] ?? DecodeString(38, 1608, 46);
        public static string GetString39() => StringCache[39] ?? DecodeString(39, 1654, 13);
        public static string GetString40() => StringCache[40] ?? DecodeString(40, 1667, 42);
        /// <summary>
        /// Entry 41 covers 209 bytes from 1709 through 1917, and entry 42 resumes at 1709 + 209 =
        /// 1918. A range this long decodes into a string of at most 209 chars, fewer if it holds
        /// multi-byte characters.
        /// </summary>
        public static string GetString41() => StringCache[41] ?? DecodeString(41, 1709, 209);
        public static string GetString42() => StringCache[42] ?? DecodeString(42, 1918, 64);
        public static string GetString43() => StringCache[43] ?? DecodeString(43, 1982, 33);
        public static string GetString44() => StringCache[44] ?? DecodeString(44, 2015, 66);
        /// <summary>
        /// Entries 45 through 47 are three long ranges in a row: 213, 173 and 168 bytes. Their
        /// offsets step 2081, 2294 and 2467, and entry 48 begins at 2635.
        /// </summary>
        public static string GetString45() => StringCache[45] ?? DecodeString(45, 2081, 213);
        public static string GetString46() => StringCache[46] ?? DecodeString(46, 2294, 173);
        public static string GetString47() => StringCache[47] ?? DecodeString(47, 2467, 168);
        public static string GetString48() => StringCache[48] ?? DecodeString(48, 2635, 65);
        /// <summary>
        /// A 9-byte entry at 2700. Short and long entries sit side by side with no alignment or
        /// padding, so 2700 + 9 = 2709 is exactly where entry 50 starts.
        /// </summary>
        public static string GetString49() => StringCache[49] ?? DecodeString(49, 2700, 9);
        public static string GetString50() => StringCache[50] ?? DecodeString(50, 2709, 67);
        public static string GetString51() => StringCache[51] ?? DecodeString(51, 2776, 87);
        public static string GetString52() => StringCache[52] ?? DecodeString(52, 2863, 103);
        public static string GetString53() => StringCache[53] ?? DecodeString(53, 2966, 29);
        public static string GetString54() => StringCache[54] ?? DecodeString(54, 2995, 12);
        public static string GetString55() => StringCache[55] ?? DecodeString(55, 3007, 100);
        public static string GetString56() => StringCache[56] ?? DecodeString(56, 3107, 93);
        /// <summary>
        /// 131 bytes from 3200, so entry 58 starts at 3331. Like every entry, it is decoded only
        /// when this getter is first called, not when the class is loaded.
        /// </summary>
        public static string GetString57() => StringCache[57] ?? DecodeString(57, 3200, 131);
        public static string GetString58() => StringCache[58] ?? DecodeString(58, 3331, 22);
        public static string GetString59() => StringCache[59] ?? DecodeString(59, 3353, 25);
        public static string GetString60() => StringCache[60] ?? DecodeString(60, 3378, 75);
        public static string GetString61() => StringCache[61] ?? DecodeString(61, 3453, 80);
        public static string GetString62() => StringCache[62] ?? DecodeString(62, 3533, 76);
        public static string GetString63() => StringCache[63] ?? DecodeString(63, 3609, 24);
        public static string GetString64() => StringCache[64] ?? DecodeString(64, 3633, 18);
        public static string GetString65() => StringCache[65] ?? DecodeString(65, 3651, 26);
        public static string GetString66() => StringCache[66] ?? DecodeString(66, 3677, 23);
        public static string GetString67() => StringCache[67] ?? DecodeString(67, 3700, 29);
        /// <summary>
        /// A 7-byte entry at 3729, followed by entry 69 at 3736.
        /// </summary>
        public static string GetString68() => StringCache[68] ?? DecodeString(68, 3729, 7);
        public static string GetString69() => StringCache[69] ?? DecodeString(69, 3736, 74);
        public static string GetString70() => StringCache[70] ?? DecodeString(70, 3810, 46);
        public static string GetString71() => StringCache[71] ?? DecodeString(71, 3856, 53);
        public static string GetString72() => StringCache[72] ?? DecodeString(72, 3909, 35);
        public static string GetString73() => StringCache[73] ?? DecodeString(73, 3944, 17);
        public static string GetString74() => StringCache[74] ?? DecodeString(74, 3961, 98);
        public static string GetString75() => StringCache[75] ?? DecodeString(75, 4059, 30);
        public static string GetString76() => StringCache[76] ?? DecodeString(76, 4089, 27);
        public static string GetString77() => StringCache[77] ?? DecodeString(77, 4116, 20);
        public static string GetString78() => StringCache[78] ?? DecodeString(78, 4136, 27);
        public static string GetString79() => StringCache[79] ?? DecodeString(79, 4163, 102);
        /// <summary>
        /// Six bytes at 4265; the next offset, 4271, is 4265 + 6.
        /// </summary>
        public static string GetString80() => StringCache[80] ?? DecodeString(80, 4265, 6);
        public static string GetString81() => StringCache[81] ?? DecodeString(81, 4271, 16);
        public static string GetString82() => StringCache[82] ?? DecodeString(82, 4287, 26);
        public static string GetString83() => StringCache[83] ?? DecodeString(83, 4313, 12);
        public static string GetString84() => StringCache[84] ?? DecodeString(84, 4325, 16);
        public static string GetString85() => StringCache[85] ?? DecodeString(85, 4341, 27);
        /// <summary>
        /// 118 bytes from 4368 through 4485, and entry 87 continues at 4486.
        /// </summary>
        public static string GetString86() => StringCache[86] ?? DecodeString(86, 4368, 118);
        public static string GetString87() => StringCache[87] ?? DecodeString(87, 4486, 76);
        public static string GetString88() => StringCache[88] ?? DecodeString(88, 4562, 52);
        public static string GetString89() => StringCache[89] ?? DecodeString(89, 4614, 62);
        public static string GetString90() => StringCache[90] ?? DecodeString(90, 4676, 63);
        public static string GetString91() => StringCache[91] ?? DecodeString(91, 4739, 9);
        public static string GetString92() => StringCache[92] ?? DecodeString(92, 4748, 13);
        /// <summary>
        /// Entries 93 and 94 are 5 bytes each, at 4761 and 4766, so entry 95 lands at 4771.
        /// </summary>
        public static string GetString93() => StringCache[93] ?? DecodeString(93, 4761, 5);
        public static string GetString94() => StringCache[94] ?? DecodeString(94, 4766, 5);
        public static string GetString95() => StringCache[95] ?? DecodeString(95, 4771, 8);
        public static string GetString96() => StringCache[96] ?? DecodeString(96, 4779, 18);
        public static string GetString97() => StringCache[97] ?? DecodeString(97, 4797, 4);
        public static string GetString98() => StringCache[98] ?? DecodeString(98, 4801, 118);
        /// <summary>
        /// Three bytes at 4919. From about here the entries get short, mostly under 20 bytes, and a
        /// stray digit in a length shifts every later offset.
        /// </summary>
        public static string GetString99() => StringCache[99] ?? DecodeString(99, 4919, 3);
        public static string GetString100() => StringCache[100] ?? DecodeString(100, 4922, 10);
        public static string GetString101() => StringCache[101] ?? DecodeString(101, 4932, 9);
        public static string GetString102() => StringCache[102] ?? DecodeString(102, 4941, 15);
        public static string GetString103() => StringCache[103] ?? DecodeString(103, 4956, 7);
        public static string GetString104() => StringCache[104] ?? DecodeString(104, 4963, 8);
        public static string GetString105() => StringCache[105] ?? DecodeString(105, 4971, 8);
        public static string GetString106() => StringCache[106] ?? DecodeString(106, 4979, 6);
        public static string GetString107() => StringCache[107] ?? DecodeString(107, 4985, 8);
        public static string GetString108() => StringCache[108] ?? DecodeString(108, 4993, 8);
        public static string GetString109() => StringCache[109] ?? DecodeString(109, 5001, 9);
        public static string GetString110() => StringCache[110] ?? DecodeString(110, 5010, 4);
        public static string GetString111() => StringCache[111] ?? DecodeString(111, 5014, 11);
        /// <summary>
        /// The first 2-byte entry, at 5025 through 5026. Entry 113 starts at 5027.
        /// </summary>
        public static string GetString112() => StringCache[112] ?? DecodeString(112, 5025, 2);
        public static string GetString113() => StringCache[113] ?? DecodeString(113, 5027, 7);
        public static string GetString114() => StringCache[114] ?? DecodeString(114, 5034, 8);
        public static string GetString115() => StringCache[115] ?? DecodeString(115, 5042, 8);
        public static string GetString116() => StringCache[116] ?? DecodeString(116, 5050, 8);
        public static string GetString117() => StringCache[117] ?? DecodeString(117, 5058, 9);
        public static string GetString118() => StringCache[118] ?? DecodeString(118, 5067, 9);
        public static string GetString119() => StringCache[119] ?? DecodeString(119, 5076, 6);
        public static string GetString120() => StringCache[120] ?? DecodeString(120, 5082, 10);
        public static string GetString121() => StringCache[121] ?? DecodeString(121, 5092, 10);
        public static string GetString122() => StringCache[122] ?? DecodeString(122, 5102, 3);
        public static string GetString123() => StringCache[123] ?? DecodeString(123, 5105, 3);
        public static string GetString124() => StringCache[124] ?? DecodeString(124, 5108, 2);
        public static string GetString125() => StringCache[125] ?? DecodeString(125, 5110, 9);
        public static string GetString126() => StringCache[126] ?? DecodeString(126, 5119, 9);
        public static string GetString127() => StringCache[127] ?? DecodeString(127, 5128, 3);
        public static string GetString128() => StringCache[128] ?? DecodeString(128, 5131, 3);
        public static string GetString129() => StringCache[129] ?? DecodeString(129, 5134, 22);
        public static string GetString130() => StringCache[130] ?? DecodeString(130, 5156, 7);
        public static string GetString131() => StringCache[131] ?? DecodeString(131, 5163, 12);
        public static string GetString132() => StringCache[132] ?? DecodeString(132, 5175, 14);
        public static string GetString133() => StringCache[133] ?? DecodeString(133, 5189, 10);
        public static string GetString134() => StringCache[134] ?? DecodeString(134, 5199, 13);
        public static string GetString135() => StringCache[135] ?? DecodeString(135, 5212, 31);
        public static string GetString136() => StringCache[136] ?? DecodeString(136, 5243, 11);
        /// <summary>
        /// Entry 137 ends at 5254 + 15 = 5269, which is also the offset of the two entries that
        /// follow.
        /// </summary>
        public static string GetString137() => StringCache[137] ?? DecodeString(137, 5254, 15);
        /// <summary>
        /// A length of 0 decodes no bytes and returns an empty string. That result is not null, so
        /// after the first call the ?? operator sees a filled slot and never decodes again. Because
        /// the entry consumes no bytes, the next entry starts at the same offset.
        /// </summary>
        public static string GetString138() => StringCache[138] ?? DecodeString(138, 5269, 0);
        /// <summary>
        /// Offset 5269 repeats because entry 138 advanced it by 0. This entry's 5 bytes then run
        /// through 5273, and entry 140 starts at 5274.
        /// </summary>
        public static string GetString139() => StringCache[139] ?? DecodeString(139, 5269, 5);
        public static string GetString140() => StringCache[140] ?? DecodeString(140, 5274, 12);
        public static string GetString141() => StringCache[141] ?? DecodeString(141, 5286, 11);
        public static string GetString142() => StringCache[142] ?? DecodeString(142, 5297, 10);
        /// <summary>
        /// A single byte decodes to one character only if it is below 0x80. A lone byte at 0x80 or
        /// above is not a complete UTF-8 sequence and decodes to U+FFFD.
        /// </summary>
        public static string GetString143() => StringCache[143] ?? DecodeString(143, 5307, 1);
        public static string GetString144() => StringCache[144] ?? DecodeString(144, 5308, 11);
        public static string GetString145() => StringCache[145] ?? DecodeString(145, 5319, 13);
        public static string GetString146() => StringCache[146] ?? DecodeString(146, 5332, 14);
        /// <summary>
        /// 162 bytes from 5346, ending just before entry 148 at 5508.
        /// </summary>
        public static string GetString147() => StringCache[147] ?? DecodeString(147, 5346, 162);
        public static string GetString148() => StringCache[148] ?? DecodeString(148, 5508, 10);
        public static string GetString149() => StringCache[149] ?? DecodeString(149, 5518, 7);
        /// <summary>
        /// Entries 150 and 151 are 114 and 111 bytes long: 5525 + 114 = 5639, and 5639 + 111 =
        /// 5750.
        /// </summary>
        public static string GetString150() => StringCache[150] ?? DecodeString(150, 5525, 114);
        public static string GetString151() => StringCache[151] ?? DecodeString(151, 5639, 111);
        public static string GetString152() => StringCache[152] ?? DecodeString(152, 5750, 12);
        public static string GetString153() => StringCache[153] ?? DecodeString(153, 5762, 16);
        public static string GetString154() => StringCache[154] ?? DecodeString(154, 5778, 70);
        public static string GetString155() => StringCache[155] ?? DecodeString(155, 5848, 94);
        public static string GetString156() => StringCache[156] ?? DecodeString(156, 5942, 27);
        public static string GetString157() => StringCache[157] ?? DecodeString(157, 5969, 76);
        public static string GetString158() => StringCache[158] ?? DecodeString(158, 6045, 5);
        public static string GetString159() => StringCache[159] ?? DecodeString(159, 6050, 6);
        public static string GetString160() => StringCache[160] ?? DecodeString(160, 6056, 20);
        public static string GetString161() => StringCache[161] ?? DecodeString(161, 6076, 14);
        public static string GetString162() => StringCache[162] ?? DecodeString(162, 6090, 8);
        public static string GetString163() => StringCache[163] ?? DecodeString(163, 6098, 29);
        public static string GetString164() => StringCache[164] ?? DecodeString(164, 6127, 17);
        /// <summary>
        /// 158 bytes starting at 6144; entry 166 begins at 6302.
        /// </summary>
        public static string GetString165() => StringCache[165] ?? DecodeString(165, 6144, 158);
        public static string GetString166() => StringCache[166] ?? DecodeString(166, 6302, 23);
        public static string GetString167() => StringCache[167] ?? DecodeString(167, 6325, 8);
        public static string GetString168() => StringCache[168] ?? DecodeString(168, 6333, 19);
        public static string GetString169() => StringCache[169] ?? DecodeString(169, 6352, 15);
        public static string GetString170() => StringCache[170] ?? DecodeString(170, 6367, 43);
        public static string GetString171() => StringCache[171] ?? DecodeString(171, 6410, 12);
        public static string GetString172() => StringCache[172] ?? DecodeString(172, 6422, 9);
        public static string GetString173() => StringCache[173] ?? DecodeString(173, 6431, 7);
        public static string GetString174() => StringCache[174] ?? DecodeString(174, 6438, 13);
        public static string GetString175() => StringCache[175] ?? DecodeString(175, 6451, 12);
        public static string GetString176() => StringCache[176] ?? DecodeString(176, 6463, 5);
        public static string GetString177() => StringCache[177] ?? DecodeString(177, 6468, 27);
        public static string GetString178() => StringCache[178] ?? DecodeString(178, 6495, 49);
        public static string GetString179() => StringCache[179] ?? DecodeString(179, 6544, 9);
        public static string GetString180() => StringCache[180] ?? DecodeString(180, 6553, 10);
        public static string GetString181() => StringCache[181] ?? DecodeString(181, 6563, 24);
        /// <summary>
        /// A 358-byte range from 6587 through 6944. Entry 183 follows at 6945.
        /// </summary>
        public static string GetString182() => StringCache[182] ?? DecodeString(182, 6587, 358);
        /// <summary>
        /// At 490 bytes this is the longest range in the table. It runs from 6945 through 7434, and
        /// entry 184 starts at 6945 + 490 = 7435. This getter's first call does the most decoding
        /// work of any entry.
        /// </summary>
        public static string GetString183() => StringCache[183] ?? DecodeString(183, 6945, 490);
        public static string GetString184() => StringCache[184] ?? DecodeString(184, 7435, 21);
        public static string GetString185() => StringCache[185] ?? DecodeString(185, 7456, 30);
        public static string GetString186() => StringCache[186] ?? DecodeString(186, 7486, 45);
        public static string GetString187() => StringCache[187] ?? DecodeString(187, 7531, 13);
        public static string GetString188() => StringCache[188] ?? DecodeString(188, 7544, 31);
        public static string GetString189() => StringCache[189] ?? DecodeString(189, 7575, 8);
        public static string GetString190() => StringCache[190] ?? DecodeString(190, 7583, 4);
        public static string GetString191() => StringCache[191] ?? DecodeString(191, 7587, 44);
        public static string GetString192() => StringCache[192] ?? DecodeString(192, 7631, 48);
        public static string GetString193() => StringCache[193] ?? DecodeString(193, 7679, 12);
        public static string GetString194() => StringCache[194] ?? DecodeString(194, 7691, 42);
        public static string GetString195() => StringCache[195] ?? DecodeString(195, 7733, 9);
        /// <summary>
        /// Entries 196 and 197 are one byte each, at 7742 and 7743. Entry 198 therefore begins at
        /// 7744.
        /// </summary>
        public static string GetString196() => StringCache[196] ?? DecodeString(196, 7742, 1);
        public static string GetString197() => StringCache[197] ?? DecodeString(197, 7743, 1);
        public static string GetString198() => StringCache[198] ?? DecodeString(198, 7744, 24);
        public static string GetString199() => StringCache[199] ?? DecodeString(199, 7768, 13);
        public static string GetString200() => StringCache[200] ?? DecodeString(200, 7781, 13);
        public static string GetString201() => StringCache[201] ?? DecodeString(201, 7794, 17);
        public static string GetString202() => StringCache[202] ?? DecodeString(202, 7811, 39);
        /// <summary>
        /// 216 bytes from 7850, ending at 8065, so entry 204 starts at 8066.
        /// </summary>
        public static string GetString203() => StringCache[203] ?? DecodeString(203, 7850, 216);
        public static string GetString204() => StringCache[204] ?? DecodeString(204, 8066, 14);
        /// <summary>
        /// Entries 205, 207 and 208 are long ranges of 173, 152 and 147 bytes, with the 21-byte
        /// entry 206 between the first two. The offsets go 8080, 8253, 8274 and 8426, and entry 209
        /// begins at 8573.
        /// </summary>
        public static string GetString205() => StringCache[205] ?? DecodeString(205, 8080, 173);
        public static string GetString206() => StringCache[206] ?? DecodeString(206, 8253, 21);
        public static string GetString207() => StringCache[207] ?? DecodeString(207, 8274, 152);
        public static string GetString208() => StringCache[208] ?? DecodeString(208, 8426, 147);
        public static string GetString209() => StringCache[209] ?? DecodeString(209, 8573, 11);
        public static string GetString210() => StringCache[210] ?? DecodeString(210, 8584, 7);
        public static string GetString211() => StringCache[211] ?? DecodeString(211, 8591, 68);
        public static string GetString212() => StringCache[212] ?? DecodeString(212, 8659, 57);
        public static string GetString213() => StringCache[213] ?? DecodeString(213, 8716, 38);
        public static string GetString214() => StringCache[214] ?? DecodeString(214, 8754, 80);
        public static string GetString215() => StringCache[215] ?? DecodeString(215, 8834, 12);
        public static string GetString216() => StringCache[216] ?? DecodeString(216, 8846, 5);
        public static string GetString217() => StringCache[217] ?? DecodeString(217, 8851, 4);
        public static string GetString218() => StringCache[218] ?? DecodeString(218, 8855, 111);
        /// <summary>
        /// 383 bytes from 8966 through 9348, the second-longest range. Entry 220 picks up at 9349.
        /// </summary>
        public static string GetString219() => StringCache[219] ?? DecodeString(219, 8966, 383);
        public static string GetString220() => StringCache[220] ?? DecodeString(220, 9349, 4);
        public static string GetString221() => StringCache[221] ?? DecodeString(221, 9353, 5);
        public static string GetString222() => StringCache[222] ?? DecodeString(222, 9358, 6);
        public static string GetString223() => StringCache[223] ?? DecodeString(223, 9364, 5);
        public static string GetString224() => StringCache[224] ?? DecodeString(224, 9369, 10);
        public static string GetString225() => StringCache[225] ?? DecodeString(225, 9379, 15);
        public static string GetString226() => StringCache[226] ?? DecodeString(226, 9394, 7);
        public static string GetString227() => StringCache[227] ?? DecodeString(227, 9401, 7);
        public static string GetString228() => StringCache[228] ?? DecodeString(228, 9408, 5);
        public static string GetString229() => StringCache[229] ?? DecodeString(229, 9413, 11);
        public static string GetString230() => StringCache[230] ?? DecodeString(230, 9424, 15);
        public static string GetString231() => StringCache[231] ?? DecodeString(231, 9439, 21);
        /// <summary>
        /// A 1-byte entry at 9460, followed by entry 233 at 9461.
        /// </summary>
        public static string GetString232() => StringCache[232] ?? DecodeString(232, 9460, 1);
        public static string GetString233() => StringCache[233] ?? DecodeString(233, 9461, 9);
        public static string GetString234() => StringCache[234] ?? DecodeString(234, 9470, 32);
        public static string GetString235() => StringCache[235] ?? DecodeString(235, 9502, 3);
        public static string GetString236() => StringCache[236] ?? DecodeString(236, 9505, 1);
        public static string GetString237() => StringCache[237] ?? DecodeString(237, 9506, 25);
        public static string GetString238() => StringCache[238] ?? DecodeString(238, 9531, 3);
        public static string GetString239() => StringCache[239] ?? DecodeString(239, 9534, 6);
        public static string GetString240() => StringCache[240] ?? DecodeString(240, 9540, 2);
        public static string GetString241() => StringCache[241] ?? DecodeString(241, 9542, 25);
        public static string GetString242() => StringCache[242] ?? DecodeString(242, 9567, 1);
        public static string GetString243() => StringCache[243] ?? DecodeString(243, 9568, 13);
        public static string GetString244() => StringCache[244] ?? DecodeString(244, 9581, 38);
        public static string GetString245() => StringCache[245] ?? DecodeString(245, 9619, 71);
        public static string GetString246() => StringCache[246] ?? DecodeString(246, 9690, 6);
        public static string GetString247() => StringCache[247] ?? DecodeString(247, 9696, 19);
        public static string GetString248() => StringCache[248] ?? DecodeString(248, 9715, 15);
        public static string GetString249() => StringCache[249] ?? DecodeString(249, 9730, 28);
        public static string GetString250() => StringCache[250] ?? DecodeString(250, 9758, 3);
        public static string GetString251() => StringCache[251] ?? DecodeString(251, 9761, 20);
        public static string GetString252() => StringCache[252] ?? DecodeString(252, 9781, 50);
        public static string GetString253() => StringCache[253] ?? DecodeString(253, 9831, 31);
        /// <summary>
        /// 127 bytes at 9862, so entry 255 starts at 9989.
        /// </summary>
        public static string GetString254() => StringCache[254] ?? DecodeString(254, 9862, 127);
        public static string GetString255() => StringCache[255] ?? DecodeString(255, 9989, 16);
        public static string GetString256() => StringCache[256] ?? DecodeString(256, 10005, 23);
        public static string GetString257() => StringCache[257] ?? DecodeString(257, 10028, 54);
        public static string GetString258() => StringCache[258] ?? DecodeString(258, 10082, 6);
        public static string GetString259() => StringCache[259] ?? DecodeString(259, 10088, 9);
        public static string GetString260() => StringCache[260] ?? DecodeString(260, 10097, 6);
        public static string GetString261() => StringCache[261] ?? DecodeString(261, 10103, 6);
        public static string GetString262() => StringCache[262] ?? DecodeString(262, 10109, 2);
        public static string GetString263() => StringCache[263] ?? DecodeString(263, 10111, 4);
        public static string GetString264() => StringCache[264] ?? DecodeString(264, 10115, 120);
        /// <summary>
        /// 212 bytes from 10235, and entry 266 starts at 10447.
        /// </summary>
        public static string GetString265() => StringCache[265] ?? DecodeString(265, 10235, 212);
        public static string GetString266() => StringCache[266] ?? DecodeString(266, 10447, 94);
        public static string GetString267() => StringCache[267] ?? DecodeString(267, 10541, 12);
        /// <summary>
        /// Entries 268 through 270 are three long ranges in a row, 344, 138 and 135 bytes. Their
        /// offsets are 10553, 10897 and 11035, and entry 271 starts at 11170.
        /// </summary>
        public static string GetString268() => StringCache[268] ?? DecodeString(268, 10553, 344);
        public static string GetString269() => StringCache[269] ?? DecodeString(269, 10897, 138);
        public static string GetString270() => StringCache[270] ?? DecodeString(270, 11035, 135);
        public static string GetString271() => StringCache[271] ?? DecodeString(271, 11170, 13);
        public static string GetString272() => StringCache[272] ?? DecodeString(272, 11183, 17);
        public static string GetString273() => StringCache[273] ?? DecodeString(273, 11200, 5);
        public static string GetString274() => StringCache[274] ?? DecodeString(274, 11205, 2);
        public static string GetString275() => StringCache[275] ?? DecodeString(275, 11207, 11);
        public static string GetString276() => StringCache[276] ?? DecodeString(276, 11218, 6);
        public static string GetString277() => StringCache[277] ?? DecodeString(277, 11224, 5);
        public static string GetString278() => StringCache[278] ?? DecodeString(278, 11229, 5);
        public static string GetString279() => StringCache[279] ?? DecodeString(279, 11234, 10);
        /// <summary>
        /// 149 bytes from 11244, so the next offset is 11393.
        /// </summary>
        public static string GetString280() => StringCache[280] ?? DecodeString(280, 11244, 149);
        public static string GetString281() => StringCache[281] ?? DecodeString(281, 11393, 18);
        public static string GetString282() => StringCache[282] ?? DecodeString(282, 11411, 21);
        public static string GetString283() => StringCache[283] ?? DecodeString(283, 11432, 121);
        public static string GetString284() => StringCache[284] ?? DecodeString(284, 11553, 25);
        public static string GetString285() => StringCache[285] ?? DecodeString(285, 11578, 17);
        public static string GetString286() => StringCache[286] ?? DecodeString(286, 11595, 32);
        public static string GetString287() => StringCache[287] ?? DecodeString(287, 11627, 34);
        public static string GetString288() => StringCache[288] ?? DecodeString(288, 11661, 2);
        public static string GetString289() => StringCache[289] ?? DecodeString(289, 11663, 10);
        public static string GetString290() => StringCache[290] ?? DecodeString(290, 11673, 24);
        public static string GetString291() => StringCache[291] ?? DecodeString(291, 11697, 10);
        public static string GetString292() => StringCache[292] ?? DecodeString(292, 11707, 6);
        /// <summary>
        /// 134 bytes at 11713, and entry 294 begins at 11847.
        /// </summary>
        public static string GetString293() => StringCache[293] ?? DecodeString(293, 11713, 134);
        public static string GetString294() => StringCache[294] ?? DecodeString(294, 11847, 4);
        public static string GetString295() => StringCache[295] ?? DecodeString(295, 11851, 4);
        /// <summary>
        /// Entries 296 and 297 take one byte each at 11855 and 11856. Entry 298 starts at 11857.
        /// </summary>
        public static string GetString296() => StringCache[296] ?? DecodeString(296, 11855, 1);
        public static string GetString297() => StringCache[297] ?? DecodeString(297, 11856, 1);
        public static string GetString298() => StringCache[298] ?? DecodeString(298, 11857, 26);
        public static string GetString299() => StringCache[299] ?? DecodeString(299, 11883, 4);
        public static string GetString300() => StringCache[300] ?? DecodeString(300, 11887, 7);
        public static string GetString301() => StringCache[301] ?? DecodeString(301, 11894, 8);
        /// <summary>
        /// 372 bytes from 11902 through 12273, and entry 303 follows at 12274.
        /// </summary>
        public static string GetString302() => StringCache[302] ?? DecodeString(302, 11902, 372);
        /// <summary>
        /// Entries 303 and 304 both have length 30, giving offsets 12274 and 12304. Matching
        /// lengths share no bytes; each entry keeps its own range and its own cache slot.
        /// </summary>
        public static string GetString303() => StringCache[303] ?? DecodeString(303, 12274, 30);
        public static string GetString304() => StringCache[304] ?? DecodeString(304, 12304, 30);
        public static string GetString305() => StringCache[305] ?? DecodeString(305, 12334, 3);
        public static string GetString306() => StringCache[306] ?? DecodeString(306, 12337, 101);
        public static string GetString307() => StringCache[307] ?? DecodeString(307, 12438, 25);
        public static string GetString308() => StringCache[308] ?? DecodeString(308, 12463, 120);
        public static string GetString309() => StringCache[309] ?? DecodeString(309, 12583, 9);
        public static string GetString310() => StringCache[310] ?? DecodeString(310, 12592, 14);
        public static string GetString311() => StringCache[311] ?? DecodeString(311, 12606, 49);
        public static string GetString312() => StringCache[312] ?? DecodeString(312, 12655, 9);
        /// <summary>
        /// A 1-byte entry at 12664. The entries after it are all 15 bytes or shorter.
        /// </summary>
        public static string GetString313() => StringCache[313] ?? DecodeString(313, 12664, 1);
        public static string GetString314() => StringCache[314] ?? DecodeString(314, 12665, 4);
        public static string GetString315() => StringCache[315] ?? DecodeString(315, 12669, 5);
        public static string GetString316() => StringCache[316] ?? DecodeString(316, 12674, 15);
        public static string GetString317() => StringCache[317] ?? DecodeString(317, 12689, 9);
        public static string GetString318() => StringCache[318] ?? DecodeString(318, 12698, 7);
        public static string GetString319() => StringCache[319] ?? DecodeString(319, 12705, 3);
        public static string GetString320() => StringCache[320] ?? DecodeString(320, 12708, 2);
        public static string GetString321() => StringCache[321] ?? DecodeString(321, 12710, 6);
        public static string GetString322() => StringCache[322] ?? DecodeString(322, 12716, 11);
        public static string GetString323() => StringCache[323] ?? DecodeString(323, 12727, 5);
        public static string GetString324() => StringCache[324] ?? DecodeString(324, 12732, 1);
        public static string GetString325() => StringCache[325] ?? DecodeString(325, 12733, 5);
        public static string GetString326() => StringCache[326] ?? DecodeString(326, 12738, 5);
        public static string GetString327() => StringCache[327] ?? DecodeString(327, 12743, 6);
        public static string GetString328() => StringCache[328] ?? DecodeString(328, 12749, 4);
        public static string GetString329() => StringCache[329] ?? DecodeString(329, 12753, 6);
        public static string GetString330() => StringCache[330] ?? DecodeString(330, 12759, 8);
        public static string GetString331() => StringCache[331] ?? DecodeString(331, 12767, 7);
        /// <summary>
        /// From here to the end, every entry is 1 to 4 bytes: this one spans 12774 and 12775, and
        /// the next starts at 12776.
        /// </summary>
        public static string GetString332() => StringCache[332] ?? DecodeString(332, 12774, 2);
        public static string GetString333() => StringCache[333] ?? DecodeString(333, 12776, 2);
        public static string GetString334() => StringCache[334] ?? DecodeString(334, 12778, 3);
        public static string GetString335() => StringCache[335] ?? DecodeString(335, 12781, 2);
        public static string GetString336() => StringCache[336] ?? DecodeString(336, 12783, 2);
        public static string GetString337() => StringCache[337] ?? DecodeString(337, 12785, 3);
        public static string GetString338() => StringCache[338] ?? DecodeString(338, 12788, 2);
        public static string GetString339() => StringCache[339] ?? DecodeString(339, 12790, 2);
        public static string GetString340() => StringCache[340] ?? DecodeString(340, 12792, 2);
        public static string GetString341() => StringCache[341] ?? DecodeString(341, 12794, 3);
        public static string GetString342() => StringCache[342] ?? DecodeString(342, 12797, 4);
        public static string GetString343() => StringCache[343] ?? DecodeString(343, 12801, 2);
        public static string GetString344() => StringCache[344] ?? DecodeString(344, 12803, 3);
        public static string GetString345() => StringCache[345] ?? DecodeString(345, 12806, 3);
        public static string GetString346() => StringCache[346] ?? DecodeString(346, 12809, 4);
        public static string GetString347() => StringCache[347] ?? DecodeString(347, 12813, 3);
        public static string GetString348() => StringCache[348] ?? DecodeString(348, 12816, 4);
        /// <summary>
        /// Entries 349, 350 and 351 are single bytes at 12820, 12821 and 12822. Entry 352 starts at
        /// 12823.
        /// </summary>
        public static string GetString349() => StringCache[349] ?? DecodeString(349, 12820, 1);
        public static string GetString350() => StringCache[350] ?? DecodeString(350, 12821, 1);
        public static string GetString351() => StringCache[351] ?? DecodeString(351, 12822, 1);
        public static string GetString352() => StringCache[352] ?? DecodeString(352, 12823, 3);
        /// <summary>
        /// Last entry, at 12826 through 12827. This sets the minimum StringBytes length of 12826 +
        /// 2 = 12828. A new entry would take slot 354 and offset 12828, and StringCache would then
        /// need 355 elements.
        /// </summary>
        public static string GetString353() => StringCache[353] ?? DecodeString(353, 12826, 2);
    }
}
