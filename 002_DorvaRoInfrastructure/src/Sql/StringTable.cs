/*
 * Serves a fixed set of 365 strings by cutting slices out of one shared UTF-8 byte buffer and
 * decoding each slice only the first time it is asked for. Each TextN accessor reads slot N of
 * Cache. Only when that slot is still null does it call DecodeAt with a hard-coded byte offset and
 * length; DecodeAt decodes the slice, stores the string in the slot and returns it, so later calls
 * skip decoding. EncodedData and Cache are shared static state, and both must be assigned before
 * the first accessor runs. Cache needs at least 365 slots and EncodedData at least 6230 bytes, the
 * end of the last slice. The slices lie end to end in index order, so each offset equals the
 * previous offset plus the previous length.
 */
namespace Sql
{
    using System.Runtime.InteropServices;
    using System.Text;

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds every string's UTF-8 bytes back to back, with no separators or terminators; a
        /// string's bounds come only from the offset and length written in its accessor. The slices
        /// cover bytes 0 to 6229 with no gap or overlap. Changing the byte count of one entry
        /// therefore shifts the start of every later entry, and each later accessor's offset must
        /// be moved by the same amount.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// Has one slot per accessor, indexed by the accessor's number, and a null slot means not
        /// decoded yet. The array needs at least 365 elements, or Text364 throws
        /// IndexOutOfRangeException on its first read. Storing null in a slot makes the next call
        /// decode that entry again, while storing any other string makes the accessor return that
        /// string instead of the bytes.
        /// </summary>
        internal static string[] Cache;

        /// <summary>
        /// Decodes length bytes starting at offset and caches the result under index. The length
        /// counts bytes, not characters: three bytes that form one three-byte UTF-8 sequence decode
        /// to a single char. Encoding.UTF8 replaces malformed sequences with U+FFFD instead of
        /// throwing, including a sequence cut in two by a wrong offset or length. If offset plus
        /// length runs past the end of EncodedData, GetString throws ArgumentOutOfRangeException,
        /// the slot stays null and the next call tries again.
        /// </summary>
        static string DecodeAt(int index, int offset, int length)
        {
            // Without the cache write that follows, every accessor call would decode its bytes
            // again and produce a new string each time.
            var text = Encoding.UTF8.GetString(EncodedData, offset, length);
            // The string is stored before it is returned, so the accessor's ?? test finds a
            // non-null slot next time. If two threads call the same accessor at once, both may
            // decode and both may store. The two strings then have equal contents, and the later
            // write stays in the slot.
            Cache[index] = text;
            return text;
        }

        /// <summary>
        /// Reads bytes 0 through 33. Every accessor has this shape: ?? returns the cached slot when
        /// it is non-null and otherwise falls through to DecodeAt, whose return value is the newly
        /// stored string. Once the slot is filled, repeated calls return the same instance, so two
        /// results from one accessor are equal by reference as well as by value.
        /// </summary>
        public static string Text0()
        {
            // The index must match the method number because it selects the cache slot. If two
            // accessors used one index, they would share a slot, and after the first decode both
            // would return whichever string was stored first.
            return Cache[0] ?? DecodeAt(0, 0, 34);
        }

        /// <summary>
        /// Starts at 34, where Text0's 34 bytes end, and takes 17 bytes, so Text2 begins at 34 + 17
        /// = 51.
        /// </summary>
        public static string Text1()
        {
            return Cache[1] ?? DecodeAt(1, 34, 17);
        }

        /// <summary>
        /// A two-byte slice covering bytes 51 and 52; it decodes to one char if the pair forms a
        /// single UTF-8 sequence and to two otherwise.
        /// </summary>
        public static string Text2()
        {
            return Cache[2] ?? DecodeAt(2, 51, 2);
        }

        public static string Text3()
        {
            return Cache[3] ?? DecodeAt(3, 53, 21);
        }

        public static string Text4()
        {
            return Cache[4] ?? DecodeAt(4, 74, 18);
        }

        /// <summary>
        /// Takes 20 bytes from 92, ending at byte 111, so Text6 starts at 112. Resizing this entry
        /// would require moving the offsets of Text6 through Text364.
        /// </summary>
        public static string Text5()
        {
            return Cache[5] ?? DecodeAt(5, 92, 20);
        }

        public static string Text6()
        {
            return Cache[6] ?? DecodeAt(6, 112, 17);
        }

        /// <summary>
        /// Takes 46 bytes from 129, ending at byte 174, which is why Text8 starts at 175.
        /// </summary>
        public static string Text7()
        {
            return Cache[7] ?? DecodeAt(7, 129, 46);
        }

        public static string Text8()
        {
            return Cache[8] ?? DecodeAt(8, 175, 8);
        }

        public static string Text9()
        {
            return Cache[9] ?? DecodeAt(9, 183, 27);
        }

        /// <summary>
        /// 49 bytes from 210 run through byte 258, and Text11 picks up at 259.
        /// </summary>
        public static string Text10()
        {
            return Cache[10] ?? DecodeAt(10, 210, 49);
        }

        public static string Text11()
        {
            return Cache[11] ?? DecodeAt(11, 259, 18);
        }

        /// <summary>
        /// 48 bytes from 277 end at byte 324, and Text13 starts at 277 + 48 = 325.
        /// </summary>
        public static string Text12()
        {
            return Cache[12] ?? DecodeAt(12, 277, 48);
        }

        public static string Text13()
        {
            return Cache[13] ?? DecodeAt(13, 325, 23);
        }

        /// <summary>
        /// 70 bytes from 348 end at 417. The next entry's offset, 418, is this offset plus this
        /// length, the same link that joins every pair of neighbouring accessors.
        /// </summary>
        public static string Text14()
        {
            return Cache[14] ?? DecodeAt(14, 348, 70);
        }

        public static string Text15()
        {
            return Cache[15] ?? DecodeAt(15, 418, 47);
        }

        public static string Text16()
        {
            return Cache[16] ?? DecodeAt(16, 465, 16);
        }

        /// <summary>
        /// Three bytes from 481 (481, 482 and 483) decode to between one and three chars, depending
        /// on how many UTF-8 sequences they hold.
        /// </summary>
        public static string Text17()
        {
            return Cache[17] ?? DecodeAt(17, 481, 3);
        }

        public static string Text18()
        {
            return Cache[18] ?? DecodeAt(18, 484, 5);
        }

        /// <summary>
        /// Length 0 at offset 489 reads no bytes. GetString returns an empty string, which is
        /// non-null, so the first call fills the slot and DecodeAt is not called for this entry
        /// again. Because the entry takes no bytes, Text20 starts at the same offset, 489.
        /// </summary>
        public static string Text19()
        {
            return Cache[19] ?? DecodeAt(19, 489, 0);
        }

        /// <summary>
        /// Shares offset 489 with Text19. Its 11 bytes end at 499, and Text21 begins at 500.
        /// </summary>
        public static string Text20()
        {
            return Cache[20] ?? DecodeAt(20, 489, 11);
        }

        public static string Text21()
        {
            return Cache[21] ?? DecodeAt(21, 500, 12);
        }

        public static string Text22()
        {
            return Cache[22] ?? DecodeAt(22, 512, 10);
        }

        public static string Text23()
        {
            return Cache[23] ?? DecodeAt(23, 522, 9);
        }

        public static string Text24()
        {
            return Cache[24] ?? DecodeAt(24, 531, 4);
        }

        public static string Text25()
        {
            return Cache[25] ?? DecodeAt(25, 535, 10);
        }

        /// <summary>
        /// Text26 through Text29 each take 3 bytes, starting at 545, 548, 551 and 554, so the run
        /// ends at 557 where Text30 begins.
        /// </summary>
        public static string Text26()
        {
            return Cache[26] ?? DecodeAt(26, 545, 3);
        }

        public static string Text27()
        {
            return Cache[27] ?? DecodeAt(27, 548, 3);
        }

        public static string Text28()
        {
            return Cache[28] ?? DecodeAt(28, 551, 3);
        }

        public static string Text29()
        {
            return Cache[29] ?? DecodeAt(29, 554, 3);
        }

        public static string Text30()
        {
            return Cache[30] ?? DecodeAt(30, 557, 14);
        }

        public static string Text31()
        {
            return Cache[31] ?? DecodeAt(31, 571, 3);
        }

        public static string Text32()
        {
            return Cache[32] ?? DecodeAt(32, 574, 7);
        }

        public static string Text33()
        {
            return Cache[33] ?? DecodeAt(33, 581, 11);
        }

        public static string Text34()
        {
            return Cache[34] ?? DecodeAt(34, 592, 11);
        }

        /// <summary>
        /// 19 bytes from 603 end at byte 621, and Text36 starts at 622.
        /// </summary>
        public static string Text35()
        {
            return Cache[35] ?? DecodeAt(35, 603, 19);
        }

        public static string Text36()
        {
            return Cache[36] ?? DecodeAt(36, 622, 11);
        }

        public static string Text37()
        {
            return Cache[37] ?? DecodeAt(37, 633, 12);
        }

        public static string Text38()
        {
            return Cache[38] ?? DecodeAt(38, 645, 17);
        }

        public static string Text39()
        {
            return Cache[39] ?? DecodeAt(39, 662, 11);
        }

        /// <summary>
        /// Takes 41 bytes from 673, so the following entry, Text41, starts at 714.
        /// </summary>
        public static string Text40()
        {
            return Cache[40] ?? DecodeAt(40, 673, 41);
        }

        public static string Text41()
        {
            return Cache[41] ?? DecodeAt(41, 714, 4);
        }

        public static string Text42()
        {
            return Cache[42] ?? DecodeAt(42, 718, 8);
        }

        public static string Text43()
        {
            return Cache[43] ?? DecodeAt(43, 726, 6);
        }

        /// <summary>
        /// A single byte at 732 decodes to one char. That char is the byte itself if the byte is
        /// below 0x80, and U+FFFD otherwise, because a lone byte of 0x80 or above is not a complete
        /// UTF-8 sequence.
        /// </summary>
        public static string Text44()
        {
            return Cache[44] ?? DecodeAt(44, 732, 1);
        }

        public static string Text45()
        {
            return Cache[45] ?? DecodeAt(45, 733, 13);
        }

        public static string Text46()
        {
            return Cache[46] ?? DecodeAt(46, 746, 8);
        }

        public static string Text47()
        {
            return Cache[47] ?? DecodeAt(47, 754, 4);
        }

        public static string Text48()
        {
            return Cache[48] ?? DecodeAt(48, 758, 8);
        }

        public static string Text49()
        {
            return Cache[49] ?? DecodeAt(49, 766, 4);
        }

        public static string Text50()
        {
            return Cache[50] ?? DecodeAt(50, 770, 6);
        }

        public static string Text51()
        {
            return Cache[51] ?? DecodeAt(51, 776, 7);
        }

        public static string Text52()
        {
            return Cache[52] ?? DecodeAt(52, 783, 4);
        }

        public static string Text53()
        {
            return Cache[53] ?? DecodeAt(53, 787, 10);
        }

        public static string Text54()
        {
            return Cache[54] ?? DecodeAt(54, 797, 9);
        }

        public static string Text55()
        {
            return Cache[55] ?? DecodeAt(55, 806, 5);
        }

        public static string Text56()
        {
            return Cache[56] ?? DecodeAt(56, 811, 5);
        }

        public static string Text57()
        {
            return Cache[57] ?? DecodeAt(57, 816, 7);
        }

        public static string Text58()
        {
            return Cache[58] ?? DecodeAt(58, 823, 7);
        }

        public static string Text59()
        {
            return Cache[59] ?? DecodeAt(59, 830, 7);
        }

        /// <summary>
        /// Text60 and Text61 both take 6 bytes, from 837 and 843, so Text62 begins at 849.
        /// </summary>
        public static string Text60()
        {
            return Cache[60] ?? DecodeAt(60, 837, 6);
        }

        public static string Text61()
        {
            return Cache[61] ?? DecodeAt(61, 843, 6);
        }

        public static string Text62()
        {
            return Cache[62] ?? DecodeAt(62, 849, 5);
        }

        public static string Text63()
        {
            return Cache[63] ?? DecodeAt(63, 854, 4);
        }

        public static string Text64()
        {
            return Cache[64] ?? DecodeAt(64, 858, 5);
        }

        public static string Text65()
        {
            return Cache[65] ?? DecodeAt(65, 863, 11);
        }

        public static string Text66()
        {
            return Cache[66] ?? DecodeAt(66, 874, 8);
        }

        public static string Text67()
        {
            return Cache[67] ?? DecodeAt(67, 882, 17);
        }

        /// <summary>
        /// 56 bytes from 899 end at 954. Text69 then takes 53 bytes from 955, which carries the
        /// next offset to 1008.
        /// </summary>
        public static string Text68()
        {
            return Cache[68] ?? DecodeAt(68, 899, 56);
        }

        public static string Text69()
        {
            return Cache[69] ?? DecodeAt(69, 955, 53);
        }

        public static string Text70()
        {
            return Cache[70] ?? DecodeAt(70, 1008, 32);
        }

        public static string Text71()
        {
            return Cache[71] ?? DecodeAt(71, 1040, 16);
        }

        /// <summary>
        /// Text72 and Text73 take 4 bytes each, from 1056 and 1060, and Text74 starts at 1064.
        /// </summary>
        public static string Text72()
        {
            return Cache[72] ?? DecodeAt(72, 1056, 4);
        }

        public static string Text73()
        {
            return Cache[73] ?? DecodeAt(73, 1060, 4);
        }

        public static string Text74()
        {
            return Cache[74] ?? DecodeAt(74, 1064, 54);
        }

        public static string Text75()
        {
            return Cache[75] ?? DecodeAt(75, 1118, 33);
        }

        public static string Text76()
        {
            return Cache[76] ?? DecodeAt(76, 1151, 17);
        }

        public static string Text77()
        {
            return Cache[77] ?? DecodeAt(77, 1168, 28);
        }

        public static string Text78()
        {
            return Cache[78] ?? DecodeAt(78, 1196, 39);
        }

        public static string Text79()
        {
            return Cache[79] ?? DecodeAt(79, 1235, 18);
        }

        /// <summary>
        /// 38 bytes from 1253 reach byte 1290, and Text81 starts at 1291.
        /// </summary>
        public static string Text80()
        {
            return Cache[80] ?? DecodeAt(80, 1253, 38);
        }

        public static string Text81()
        {
            return Cache[81] ?? DecodeAt(81, 1291, 9);
        }

        public static string Text82()
        {
            return Cache[82] ?? DecodeAt(82, 1300, 11);
        }

        public static string Text83()
        {
            return Cache[83] ?? DecodeAt(83, 1311, 11);
        }

        public static string Text84()
        {
            return Cache[84] ?? DecodeAt(84, 1322, 5);
        }

        public static string Text85()
        {
            return Cache[85] ?? DecodeAt(85, 1327, 12);
        }

        /// <summary>
        /// Text86 and Text87 are one byte each, at 1339 and 1340, and Text88 starts at 1341. Each
        /// decodes to exactly one char, as described for Text44.
        /// </summary>
        public static string Text86()
        {
            return Cache[86] ?? DecodeAt(86, 1339, 1);
        }

        public static string Text87()
        {
            return Cache[87] ?? DecodeAt(87, 1340, 1);
        }

        public static string Text88()
        {
            return Cache[88] ?? DecodeAt(88, 1341, 5);
        }

        /// <summary>
        /// Text89 and Text90 are another pair of one-byte slices, at 1346 and 1347, so Text91
        /// starts at 1348.
        /// </summary>
        public static string Text89()
        {
            return Cache[89] ?? DecodeAt(89, 1346, 1);
        }

        public static string Text90()
        {
            return Cache[90] ?? DecodeAt(90, 1347, 1);
        }

        public static string Text91()
        {
            return Cache[91] ?? DecodeAt(91, 1348, 2);
        }

        /// <summary>
        /// Two bytes at 1350 and 1351, following Text91's two bytes at 1348, so Text93 sits at
        /// 1352.
        /// </summary>
        public static string Text92()
        {
            return Cache[92] ?? DecodeAt(92, 1350, 2);
        }

        public static string Text93()
        {
            return Cache[93] ?? DecodeAt(93, 1352, 1);
        }

        public static string Text94()
        {
            return Cache[94] ?? DecodeAt(94, 1353, 6);
        }

        public static string Text95()
        {
            return Cache[95] ?? DecodeAt(95, 1359, 6);
        }

        public static string Text96()
        {
            return Cache[96] ?? DecodeAt(96, 1365, 5);
        }

        /// <summary>
        /// 13 bytes from 1370 end at 1382, which sets Text98's offset to 1383.
        /// </summary>
        public static string Text97()
        {
            return Cache[97] ?? DecodeAt(97, 1370, 13);
        }

        public static string Text98()
        {
            return Cache[98] ?? DecodeAt(98, 1383, 7);
        }

        public static string Text99()
        {
            return Cache[99] ?? DecodeAt(99, 1390, 1);
        }

        /// <summary>
        /// Six bytes from 1391 end at 1396, and Text101 is the single byte at 1397.
        /// </summary>
        public static string Text100()
        {
            return Cache[100] ?? DecodeAt(100, 1391, 6);
        }

        public static string Text101()
        {
            return Cache[101] ?? DecodeAt(101, 1397, 1);
        }

        public static string Text102()
        {
            return Cache[102] ?? DecodeAt(102, 1398, 20);
        }

        public static string Text103()
        {
            return Cache[103] ?? DecodeAt(103, 1418, 16);
        }

        public static string Text104()
        {
            return Cache[104] ?? DecodeAt(104, 1434, 5);
        }

        public static string Text105()
        {
            return Cache[105] ?? DecodeAt(105, 1439, 10);
        }

        /// <summary>
        /// 20 bytes from 1449 end at 1468, and Text107 begins at 1469.
        /// </summary>
        public static string Text106()
        {
            return Cache[106] ?? DecodeAt(106, 1449, 20);
        }

        public static string Text107()
        {
            return Cache[107] ?? DecodeAt(107, 1469, 9);
        }

        public static string Text108()
        {
            return Cache[108] ?? DecodeAt(108, 1478, 15);
        }

        public static string Text109()
        {
            return Cache[109] ?? DecodeAt(109, 1493, 11);
        }

        public static string Text110()
        {
            return Cache[110] ?? DecodeAt(110, 1504, 16);
        }

        public static string Text111()
        {
            return Cache[111] ?? DecodeAt(111, 1520, 9);
        }

        /// <summary>
        /// 37 bytes from 1529 end at byte 1565, and Text113 starts at 1566.
        /// </summary>
        public static string Text112()
        {
            return Cache[112] ?? DecodeAt(112, 1529, 37);
        }

        public static string Text113()
        {
            return Cache[113] ?? DecodeAt(113, 1566, 21);
        }

        /// <summary>
        /// One of the larger slices: 152 bytes from 1587 through 1738. Text115 starts at 1739.
        /// </summary>
        public static string Text114()
        {
            return Cache[114] ?? DecodeAt(114, 1587, 152);
        }

        public static string Text115()
        {
            return Cache[115] ?? DecodeAt(115, 1739, 15);
        }

        public static string Text116()
        {
            return Cache[116] ?? DecodeAt(116, 1754, 36);
        }

        public static string Text117()
        {
            return Cache[117] ?? DecodeAt(117, 1790, 24);
        }

        /// <summary>
        /// 97 bytes from 1814 end at 1910, placing Text119 at 1911.
        /// </summary>
        public static string Text118()
        {
            return Cache[118] ?? DecodeAt(118, 1814, 97);
        }

        public static string Text119()
        {
            return Cache[119] ?? DecodeAt(119, 1911, 7);
        }

        public static string Text120()
        {
            return Cache[120] ?? DecodeAt(120, 1918, 16);
        }

        public static string Text121()
        {
            return Cache[121] ?? DecodeAt(121, 1934, 26);
        }

        public static string Text122()
        {
            return Cache[122] ?? DecodeAt(122, 1960, 10);
        }

        public static string Text123()
        {
            return Cache[123] ?? DecodeAt(123, 1970, 5);
        }

        /// <summary>
        /// 132 bytes from 1975 through 2106. Decoding them once and caching the result avoids
        /// re-decoding a slice of this size on each call.
        /// </summary>
        public static string Text124()
        {
            return Cache[124] ?? DecodeAt(124, 1975, 132);
        }

        /// <summary>
        /// Text125 and Text126 take 9 bytes each, from 2107 and 2116, so Text127 starts at 2125.
        /// </summary>
        public static string Text125()
        {
            return Cache[125] ?? DecodeAt(125, 2107, 9);
        }

        public static string Text126()
        {
            return Cache[126] ?? DecodeAt(126, 2116, 9);
        }

        public static string Text127()
        {
            return Cache[127] ?? DecodeAt(127, 2125, 55);
        }

        public static string Text128()
        {
            return Cache[128] ?? DecodeAt(128, 2180, 9);
        }

        /// <summary>
        /// 115 bytes from 2189 end at 2303, and Text130 starts at 2304.
        /// </summary>
        public static string Text129()
        {
            return Cache[129] ?? DecodeAt(129, 2189, 115);
        }

        public static string Text130()
        {
            return Cache[130] ?? DecodeAt(130, 2304, 8);
        }

        public static string Text131()
        {
            return Cache[131] ?? DecodeAt(131, 2312, 9);
        }

        public static string Text132()
        {
            return Cache[132] ?? DecodeAt(132, 2321, 24);
        }

        public static string Text133()
        {
            return Cache[133] ?? DecodeAt(133, 2345, 7);
        }

        /// <summary>
        /// 80 bytes from 2352 end at 2431, so Text135 begins at 2432.
        /// </summary>
        public static string Text134()
        {
            return Cache[134] ?? DecodeAt(134, 2352, 80);
        }

        public static string Text135()
        {
            return Cache[135] ?? DecodeAt(135, 2432, 7);
        }

        public static string Text136()
        {
            return Cache[136] ?? DecodeAt(136, 2439, 13);
        }

        public static string Text137()
        {
            return Cache[137] ?? DecodeAt(137, 2452, 44);
        }

        /// <summary>
        /// 76 bytes from 2496 end at 2571. Text139 and Text140 then take 7 bytes each, at 2572 and
        /// 2579, bringing the offset to 2586.
        /// </summary>
        public static string Text138()
        {
            return Cache[138] ?? DecodeAt(138, 2496, 76);
        }

        public static string Text139()
        {
            return Cache[139] ?? DecodeAt(139, 2572, 7);
        }

        public static string Text140()
        {
            return Cache[140] ?? DecodeAt(140, 2579, 7);
        }

        /// <summary>
        /// 50 bytes from 2586 end at byte 2635, so Text142 starts at 2636.
        /// </summary>
        public static string Text141()
        {
            return Cache[141] ?? DecodeAt(141, 2586, 50);
        }

        public static string Text142()
        {
            return Cache[142] ?? DecodeAt(142, 2636, 6);
        }

        public static string Text143()
        {
            return Cache[143] ?? DecodeAt(143, 2642, 26);
        }

        public static string Text144()
        {
            return Cache[144] ?? DecodeAt(144, 2668, 6);
        }

        public static string Text145()
        {
            return Cache[145] ?? DecodeAt(145, 2674, 5);
        }

        public static string Text146()
        {
            return Cache[146] ?? DecodeAt(146, 2679, 8);
        }

        public static string Text147()
        {
            return Cache[147] ?? DecodeAt(147, 2687, 52);
        }

        /// <summary>
        /// 110 bytes from 2739 end at 2848, and Text149 starts at 2849.
        /// </summary>
        public static string Text148()
        {
            return Cache[148] ?? DecodeAt(148, 2739, 110);
        }

        public static string Text149()
        {
            return Cache[149] ?? DecodeAt(149, 2849, 7);
        }

        public static string Text150()
        {
            return Cache[150] ?? DecodeAt(150, 2856, 22);
        }

        public static string Text151()
        {
            return Cache[151] ?? DecodeAt(151, 2878, 18);
        }

        public static string Text152()
        {
            return Cache[152] ?? DecodeAt(152, 2896, 14);
        }

        /// <summary>
        /// 132 bytes from 2910 through 3041. This is the same length as Text124, but a separate
        /// slice with its own offset.
        /// </summary>
        public static string Text153()
        {
            return Cache[153] ?? DecodeAt(153, 2910, 132);
        }

        public static string Text154()
        {
            return Cache[154] ?? DecodeAt(154, 3042, 4);
        }

        public static string Text155()
        {
            return Cache[155] ?? DecodeAt(155, 3046, 3);
        }

        public static string Text156()
        {
            return Cache[156] ?? DecodeAt(156, 3049, 49);
        }

        public static string Text157()
        {
            return Cache[157] ?? DecodeAt(157, 3098, 10);
        }

        public static string Text158()
        {
            return Cache[158] ?? DecodeAt(158, 3108, 11);
        }

        public static string Text159()
        {
            return Cache[159] ?? DecodeAt(159, 3119, 23);
        }

        /// <summary>
        /// 21 bytes from 3142 end at 3162, and Text161 is the one byte at 3163.
        /// </summary>
        public static string Text160()
        {
            return Cache[160] ?? DecodeAt(160, 3142, 21);
        }

        public static string Text161()
        {
            return Cache[161] ?? DecodeAt(161, 3163, 1);
        }

        public static string Text162()
        {
            return Cache[162] ?? DecodeAt(162, 3164, 4);
        }

        public static string Text163()
        {
            return Cache[163] ?? DecodeAt(163, 3168, 4);
        }

        /// <summary>
        /// Text164 through Text168 each take 7 bytes, starting at 3172, 3179, 3186, 3193 and 3200,
        /// so Text169 begins at 3207.
        /// </summary>
        public static string Text164()
        {
            return Cache[164] ?? DecodeAt(164, 3172, 7);
        }

        public static string Text165()
        {
            return Cache[165] ?? DecodeAt(165, 3179, 7);
        }

        public static string Text166()
        {
            return Cache[166] ?? DecodeAt(166, 3186, 7);
        }

        public static string Text167()
        {
            return Cache[167] ?? DecodeAt(167, 3193, 7);
        }

        public static string Text168()
        {
            return Cache[168] ?? DecodeAt(168, 3200, 7);
        }

        public static string Text169()
        {
            return Cache[169] ?? DecodeAt(169, 3207, 5);
        }

        public static string Text170()
        {
            return Cache[170] ?? DecodeAt(170, 3212, 5);
        }

        public static string Text171()
        {
            return Cache[171] ?? DecodeAt(171, 3217, 3);
        }

        public static string Text172()
        {
            return Cache[172] ?? DecodeAt(172, 3220, 6);
        }

        public static string Text173()
        {
            return Cache[173] ?? DecodeAt(173, 3226, 6);
        }

        public static string Text174()
        {
            return Cache[174] ?? DecodeAt(174, 3232, 6);
        }

        public static string Text175()
        {
            return Cache[175] ?? DecodeAt(175, 3238, 8);
        }

        public static string Text176()
        {
            return Cache[176] ?? DecodeAt(176, 3246, 9);
        }

        /// <summary>
        /// 25 bytes from 3255 end at 3279, and Text178 starts at 3280.
        /// </summary>
        public static string Text177()
        {
            return Cache[177] ?? DecodeAt(177, 3255, 25);
        }

        public static string Text178()
        {
            return Cache[178] ?? DecodeAt(178, 3280, 9);
        }

        /// <summary>
        /// 45 bytes from 3289 end at 3333, and Text180 picks up at 3334.
        /// </summary>
        public static string Text179()
        {
            return Cache[179] ?? DecodeAt(179, 3289, 45);
        }

        public static string Text180()
        {
            return Cache[180] ?? DecodeAt(180, 3334, 26);
        }

        public static string Text181()
        {
            return Cache[181] ?? DecodeAt(181, 3360, 18);
        }

        public static string Text182()
        {
            return Cache[182] ?? DecodeAt(182, 3378, 6);
        }

        public static string Text183()
        {
            return Cache[183] ?? DecodeAt(183, 3384, 11);
        }

        public static string Text184()
        {
            return Cache[184] ?? DecodeAt(184, 3395, 13);
        }

        public static string Text185()
        {
            return Cache[185] ?? DecodeAt(185, 3408, 18);
        }

        public static string Text186()
        {
            return Cache[186] ?? DecodeAt(186, 3426, 13);
        }

        public static string Text187()
        {
            return Cache[187] ?? DecodeAt(187, 3439, 12);
        }

        /// <summary>
        /// 21 bytes from 3451 end at 3471, placing Text189 at 3472.
        /// </summary>
        public static string Text188()
        {
            return Cache[188] ?? DecodeAt(188, 3451, 21);
        }

        public static string Text189()
        {
            return Cache[189] ?? DecodeAt(189, 3472, 10);
        }

        public static string Text190()
        {
            return Cache[190] ?? DecodeAt(190, 3482, 12);
        }

        public static string Text191()
        {
            return Cache[191] ?? DecodeAt(191, 3494, 8);
        }

        public static string Text192()
        {
            return Cache[192] ?? DecodeAt(192, 3502, 10);
        }

        public static string Text193()
        {
            return Cache[193] ?? DecodeAt(193, 3512, 12);
        }

        public static string Text194()
        {
            return Cache[194] ?? DecodeAt(194, 3524, 18);
        }

        public static string Text195()
        {
            return Cache[195] ?? DecodeAt(195, 3542, 10);
        }

        public static string Text196()
        {
            return Cache[196] ?? DecodeAt(196, 3552, 9);
        }

        public static string Text197()
        {
            return Cache[197] ?? DecodeAt(197, 3561, 14);
        }

        public static string Text198()
        {
            return Cache[198] ?? DecodeAt(198, 3575, 9);
        }

        public static string Text199()
        {
            return Cache[199] ?? DecodeAt(199, 3584, 3);
        }

        public static string Text200()
        {
            return Cache[200] ?? DecodeAt(200, 3587, 10);
        }

        public static string Text201()
        {
            return Cache[201] ?? DecodeAt(201, 3597, 5);
        }

        public static string Text202()
        {
            return Cache[202] ?? DecodeAt(202, 3602, 18);
        }

        public static string Text203()
        {
            return Cache[203] ?? DecodeAt(203, 3620, 1);
        }

        public static string Text204()
        {
            return Cache[204] ?? DecodeAt(204, 3621, 5);
        }

        /// <summary>
        /// 16 bytes from 3626 end at 3641, and Text206 starts at 3642.
        /// </summary>
        public static string Text205()
        {
            return Cache[205] ?? DecodeAt(205, 3626, 16);
        }

        public static string Text206()
        {
            return Cache[206] ?? DecodeAt(206, 3642, 3);
        }

        public static string Text207()
        {
            return Cache[207] ?? DecodeAt(207, 3645, 6);
        }

        public static string Text208()
        {
            return Cache[208] ?? DecodeAt(208, 3651, 4);
        }

        public static string Text209()
        {
            return Cache[209] ?? DecodeAt(209, 3655, 21);
        }

        public static string Text210()
        {
            return Cache[210] ?? DecodeAt(210, 3676, 3);
        }

        public static string Text211()
        {
            return Cache[211] ?? DecodeAt(211, 3679, 4);
        }

        public static string Text212()
        {
            return Cache[212] ?? DecodeAt(212, 3683, 6);
        }

        public static string Text213()
        {
            return Cache[213] ?? DecodeAt(213, 3689, 15);
        }

        public static string Text214()
        {
            return Cache[214] ?? DecodeAt(214, 3704, 16);
        }

        /// <summary>
        /// 102 bytes from 3720 end at 3821, so Text216 begins at 3822.
        /// </summary>
        public static string Text215()
        {
            return Cache[215] ?? DecodeAt(215, 3720, 102);
        }

        public static string Text216()
        {
            return Cache[216] ?? DecodeAt(216, 3822, 24);
        }

        public static string Text217()
        {
            return Cache[217] ?? DecodeAt(217, 3846, 16);
        }

        public static string Text218()
        {
            return Cache[218] ?? DecodeAt(218, 3862, 12);
        }

        public static string Text219()
        {
            return Cache[219] ?? DecodeAt(219, 3874, 5);
        }

        public static string Text220()
        {
            return Cache[220] ?? DecodeAt(220, 3879, 12);
        }

        public static string Text221()
        {
            return Cache[221] ?? DecodeAt(221, 3891, 16);
        }

        public static string Text222()
        {
            return Cache[222] ?? DecodeAt(222, 3907, 9);
        }

        public static string Text223()
        {
            return Cache[223] ?? DecodeAt(223, 3916, 4);
        }

        public static string Text224()
        {
            return Cache[224] ?? DecodeAt(224, 3920, 12);
        }

        public static string Text225()
        {
            return Cache[225] ?? DecodeAt(225, 3932, 12);
        }

        public static string Text226()
        {
            return Cache[226] ?? DecodeAt(226, 3944, 10);
        }

        public static string Text227()
        {
            return Cache[227] ?? DecodeAt(227, 3954, 12);
        }

        public static string Text228()
        {
            return Cache[228] ?? DecodeAt(228, 3966, 10);
        }

        public static string Text229()
        {
            return Cache[229] ?? DecodeAt(229, 3976, 6);
        }

        public static string Text230()
        {
            return Cache[230] ?? DecodeAt(230, 3982, 10);
        }

        /// <summary>
        /// Text231 through Text234 each take 12 bytes, starting at 3992, 4004, 4016 and 4028, so
        /// Text235 starts at 4040.
        /// </summary>
        public static string Text231()
        {
            return Cache[231] ?? DecodeAt(231, 3992, 12);
        }

        public static string Text232()
        {
            return Cache[232] ?? DecodeAt(232, 4004, 12);
        }

        public static string Text233()
        {
            return Cache[233] ?? DecodeAt(233, 4016, 12);
        }

        public static string Text234()
        {
            return Cache[234] ?? DecodeAt(234, 4028, 12);
        }

        public static string Text235()
        {
            return Cache[235] ?? DecodeAt(235, 4040, 14);
        }

        public static string Text236()
        {
            return Cache[236] ?? DecodeAt(236, 4054, 8);
        }

        public static string Text237()
        {
            return Cache[237] ?? DecodeAt(237, 4062, 11);
        }

        public static string Text238()
        {
            return Cache[238] ?? DecodeAt(238, 4073, 4);
        }

        public static string Text239()
        {
            return Cache[239] ?? DecodeAt(239, 4077, 13);
        }

        public static string Text240()
        {
            return Cache[240] ?? DecodeAt(240, 4090, 5);
        }

        public static string Text241()
        {
            return Cache[241] ?? DecodeAt(241, 4095, 6);
        }

        public static string Text242()
        {
            return Cache[242] ?? DecodeAt(242, 4101, 12);
        }

        public static string Text243()
        {
            return Cache[243] ?? DecodeAt(243, 4113, 3);
        }

        /// <summary>
        /// The one byte at 4116; Text245 starts directly after it at 4117.
        /// </summary>
        public static string Text244()
        {
            return Cache[244] ?? DecodeAt(244, 4116, 1);
        }

        public static string Text245()
        {
            return Cache[245] ?? DecodeAt(245, 4117, 17);
        }

        /// <summary>
        /// 39 bytes from 4134 end at 4172, and Text247 sits at 4173.
        /// </summary>
        public static string Text246()
        {
            return Cache[246] ?? DecodeAt(246, 4134, 39);
        }

        public static string Text247()
        {
            return Cache[247] ?? DecodeAt(247, 4173, 5);
        }

        public static string Text248()
        {
            return Cache[248] ?? DecodeAt(248, 4178, 52);
        }

        public static string Text249()
        {
            return Cache[249] ?? DecodeAt(249, 4230, 11);
        }

        /// <summary>
        /// 60 bytes from 4241 end at 4300, and Text251 begins at 4301.
        /// </summary>
        public static string Text250()
        {
            return Cache[250] ?? DecodeAt(250, 4241, 60);
        }

        public static string Text251()
        {
            return Cache[251] ?? DecodeAt(251, 4301, 8);
        }

        public static string Text252()
        {
            return Cache[252] ?? DecodeAt(252, 4309, 3);
        }

        public static string Text253()
        {
            return Cache[253] ?? DecodeAt(253, 4312, 13);
        }

        public static string Text254()
        {
            return Cache[254] ?? DecodeAt(254, 4325, 7);
        }

        public static string Text255()
        {
            return Cache[255] ?? DecodeAt(255, 4332, 14);
        }

        public static string Text256()
        {
            return Cache[256] ?? DecodeAt(256, 4346, 11);
        }

        public static string Text257()
        {
            return Cache[257] ?? DecodeAt(257, 4357, 11);
        }

        /// <summary>
        /// 38 bytes from 4368 end at 4405, which sets Text259 to 4406.
        /// </summary>
        public static string Text258()
        {
            return Cache[258] ?? DecodeAt(258, 4368, 38);
        }

        public static string Text259()
        {
            return Cache[259] ?? DecodeAt(259, 4406, 4);
        }

        public static string Text260()
        {
            return Cache[260] ?? DecodeAt(260, 4410, 8);
        }

        public static string Text261()
        {
            return Cache[261] ?? DecodeAt(261, 4418, 9);
        }

        public static string Text262()
        {
            return Cache[262] ?? DecodeAt(262, 4427, 19);
        }

        /// <summary>
        /// 32 bytes from 4446 end at 4477, so Text264 begins at 4478.
        /// </summary>
        public static string Text263()
        {
            return Cache[263] ?? DecodeAt(263, 4446, 32);
        }

        public static string Text264()
        {
            return Cache[264] ?? DecodeAt(264, 4478, 28);
        }

        public static string Text265()
        {
            return Cache[265] ?? DecodeAt(265, 4506, 11);
        }

        public static string Text266()
        {
            return Cache[266] ?? DecodeAt(266, 4517, 4);
        }

        public static string Text267()
        {
            return Cache[267] ?? DecodeAt(267, 4521, 6);
        }

        public static string Text268()
        {
            return Cache[268] ?? DecodeAt(268, 4527, 3);
        }

        public static string Text269()
        {
            return Cache[269] ?? DecodeAt(269, 4530, 4);
        }

        public static string Text270()
        {
            return Cache[270] ?? DecodeAt(270, 4534, 11);
        }

        public static string Text271()
        {
            return Cache[271] ?? DecodeAt(271, 4545, 2);
        }

        /// <summary>
        /// 51 bytes from 4547 end at 4597, so Text273 starts at 4598.
        /// </summary>
        public static string Text272()
        {
            return Cache[272] ?? DecodeAt(272, 4547, 51);
        }

        public static string Text273()
        {
            return Cache[273] ?? DecodeAt(273, 4598, 12);
        }

        public static string Text274()
        {
            return Cache[274] ?? DecodeAt(274, 4610, 12);
        }

        public static string Text275()
        {
            return Cache[275] ?? DecodeAt(275, 4622, 8);
        }

        public static string Text276()
        {
            return Cache[276] ?? DecodeAt(276, 4630, 10);
        }

        public static string Text277()
        {
            return Cache[277] ?? DecodeAt(277, 4640, 3);
        }

        public static string Text278()
        {
            return Cache[278] ?? DecodeAt(278, 4643, 11);
        }

        public static string Text279()
        {
            return Cache[279] ?? DecodeAt(279, 4654, 5);
        }

        /// <summary>
        /// 21 bytes from 4659 end at 4679, and Text281 starts at 4680.
        /// </summary>
        public static string Text280()
        {
            return Cache[280] ?? DecodeAt(280, 4659, 21);
        }

        public static string Text281()
        {
            return Cache[281] ?? DecodeAt(281, 4680, 12);
        }

        public static string Text282()
        {
            return Cache[282] ?? DecodeAt(282, 4692, 9);
        }

        /// <summary>
        /// Text283, Text284 and Text285 take 4 bytes each, from 4701, 4705 and 4709, so Text286
        /// starts at 4713.
        /// </summary>
        public static string Text283()
        {
            return Cache[283] ?? DecodeAt(283, 4701, 4);
        }

        public static string Text284()
        {
            return Cache[284] ?? DecodeAt(284, 4705, 4);
        }

        public static string Text285()
        {
            return Cache[285] ?? DecodeAt(285, 4709, 4);
        }

        public static string Text286()
        {
            return Cache[286] ?? DecodeAt(286, 4713, 13);
        }

        public static string Text287()
        {
            return Cache[287] ?? DecodeAt(287, 4726, 12);
        }

        public static string Text288()
        {
            return Cache[288] ?? DecodeAt(288, 4738, 7);
        }

        public static string Text289()
        {
            return Cache[289] ?? DecodeAt(289, 4745, 5);
        }

        public static string Text290()
        {
            return Cache[290] ?? DecodeAt(290, 4750, 8);
        }

        /// <summary>
        /// 60 bytes from 4758 end at 4817, and Text292 begins at 4818.
        /// </summary>
        public static string Text291()
        {
            return Cache[291] ?? DecodeAt(291, 4758, 60);
        }

        public static string Text292()
        {
            return Cache[292] ?? DecodeAt(292, 4818, 11);
        }

        /// <summary>
        /// 55 bytes from 4829 end at 4883, which puts Text294 at 4884.
        /// </summary>
        public static string Text293()
        {
            return Cache[293] ?? DecodeAt(293, 4829, 55);
        }

        public static string Text294()
        {
            return Cache[294] ?? DecodeAt(294, 4884, 19);
        }

        public static string Text295()
        {
            return Cache[295] ?? DecodeAt(295, 4903, 4);
        }

        public static string Text296()
        {
            return Cache[296] ?? DecodeAt(296, 4907, 5);
        }

        public static string Text297()
        {
            return Cache[297] ?? DecodeAt(297, 4912, 12);
        }

        public static string Text298()
        {
            return Cache[298] ?? DecodeAt(298, 4924, 11);
        }

        public static string Text299()
        {
            return Cache[299] ?? DecodeAt(299, 4935, 23);
        }

        /// <summary>
        /// 44 bytes from 4958 end at 5001, and Text301 starts at 5002.
        /// </summary>
        public static string Text300()
        {
            return Cache[300] ?? DecodeAt(300, 4958, 44);
        }

        public static string Text301()
        {
            return Cache[301] ?? DecodeAt(301, 5002, 36);
        }

        public static string Text302()
        {
            return Cache[302] ?? DecodeAt(302, 5038, 11);
        }

        /// <summary>
        /// 47 bytes from 5049 end at 5095, which sets Text304's offset to 5096.
        /// </summary>
        public static string Text303()
        {
            return Cache[303] ?? DecodeAt(303, 5049, 47);
        }

        public static string Text304()
        {
            return Cache[304] ?? DecodeAt(304, 5096, 12);
        }

        public static string Text305()
        {
            return Cache[305] ?? DecodeAt(305, 5108, 13);
        }

        public static string Text306()
        {
            return Cache[306] ?? DecodeAt(306, 5121, 26);
        }

        /// <summary>
        /// 66 bytes from 5147 end at 5212, and Text308 starts at 5213.
        /// </summary>
        public static string Text307()
        {
            return Cache[307] ?? DecodeAt(307, 5147, 66);
        }

        public static string Text308()
        {
            return Cache[308] ?? DecodeAt(308, 5213, 7);
        }

        public static string Text309()
        {
            return Cache[309] ?? DecodeAt(309, 5220, 51);
        }

        /// <summary>
        /// Text310 and Text311 are one byte each, at 5271 and 5272, and Text312 starts at 5273.
        /// </summary>
        public static string Text310()
        {
            return Cache[310] ?? DecodeAt(310, 5271, 1);
        }

        public static string Text311()
        {
            return Cache[311] ?? DecodeAt(311, 5272, 1);
        }

        public static string Text312()
        {
            return Cache[312] ?? DecodeAt(312, 5273, 11);
        }

        public static string Text313()
        {
            return Cache[313] ?? DecodeAt(313, 5284, 1);
        }

        public static string Text314()
        {
            return Cache[314] ?? DecodeAt(314, 5285, 13);
        }

        public static string Text315()
        {
            return Cache[315] ?? DecodeAt(315, 5298, 8);
        }

        public static string Text316()
        {
            return Cache[316] ?? DecodeAt(316, 5306, 7);
        }

        public static string Text317()
        {
            return Cache[317] ?? DecodeAt(317, 5313, 6);
        }

        public static string Text318()
        {
            return Cache[318] ?? DecodeAt(318, 5319, 7);
        }

        public static string Text319()
        {
            return Cache[319] ?? DecodeAt(319, 5326, 11);
        }

        public static string Text320()
        {
            return Cache[320] ?? DecodeAt(320, 5337, 7);
        }

        public static string Text321()
        {
            return Cache[321] ?? DecodeAt(321, 5344, 11);
        }

        /// <summary>
        /// 27 bytes from 5355 end at 5381. After it come three short slices: 1 byte at 5382, 2
        /// bytes at 5383 and 3 bytes at 5385, ending before 5388.
        /// </summary>
        public static string Text322()
        {
            return Cache[322] ?? DecodeAt(322, 5355, 27);
        }

        public static string Text323()
        {
            return Cache[323] ?? DecodeAt(323, 5382, 1);
        }

        public static string Text324()
        {
            return Cache[324] ?? DecodeAt(324, 5383, 2);
        }

        public static string Text325()
        {
            return Cache[325] ?? DecodeAt(325, 5385, 3);
        }

        public static string Text326()
        {
            return Cache[326] ?? DecodeAt(326, 5388, 5);
        }

        public static string Text327()
        {
            return Cache[327] ?? DecodeAt(327, 5393, 10);
        }

        public static string Text328()
        {
            return Cache[328] ?? DecodeAt(328, 5403, 7);
        }

        public static string Text329()
        {
            return Cache[329] ?? DecodeAt(329, 5410, 3);
        }

        public static string Text330()
        {
            return Cache[330] ?? DecodeAt(330, 5413, 4);
        }

        public static string Text331()
        {
            return Cache[331] ?? DecodeAt(331, 5417, 2);
        }

        public static string Text332()
        {
            return Cache[332] ?? DecodeAt(332, 5419, 5);
        }

        public static string Text333()
        {
            return Cache[333] ?? DecodeAt(333, 5424, 1);
        }

        public static string Text334()
        {
            return Cache[334] ?? DecodeAt(334, 5425, 12);
        }

        public static string Text335()
        {
            return Cache[335] ?? DecodeAt(335, 5437, 2);
        }

        public static string Text336()
        {
            return Cache[336] ?? DecodeAt(336, 5439, 9);
        }

        public static string Text337()
        {
            return Cache[337] ?? DecodeAt(337, 5448, 7);
        }

        public static string Text338()
        {
            return Cache[338] ?? DecodeAt(338, 5455, 5);
        }

        /// <summary>
        /// Text339 and Text340 take 15 bytes each, from 5460 and 5475, so Text341 starts at 5490.
        /// </summary>
        public static string Text339()
        {
            return Cache[339] ?? DecodeAt(339, 5460, 15);
        }

        public static string Text340()
        {
            return Cache[340] ?? DecodeAt(340, 5475, 15);
        }

        public static string Text341()
        {
            return Cache[341] ?? DecodeAt(341, 5490, 9);
        }

        /// <summary>
        /// 19 bytes from 5499 end at 5517, and Text343 starts at 5518.
        /// </summary>
        public static string Text342()
        {
            return Cache[342] ?? DecodeAt(342, 5499, 19);
        }

        public static string Text343()
        {
            return Cache[343] ?? DecodeAt(343, 5518, 12);
        }

        public static string Text344()
        {
            return Cache[344] ?? DecodeAt(344, 5530, 7);
        }

        public static string Text345()
        {
            return Cache[345] ?? DecodeAt(345, 5537, 7);
        }

        public static string Text346()
        {
            return Cache[346] ?? DecodeAt(346, 5544, 6);
        }

        public static string Text347()
        {
            return Cache[347] ?? DecodeAt(347, 5550, 4);
        }

        public static string Text348()
        {
            return Cache[348] ?? DecodeAt(348, 5554, 12);
        }

        public static string Text349()
        {
            return Cache[349] ?? DecodeAt(349, 5566, 16);
        }

        /// <summary>
        /// Text350 and Text351 take 13 bytes each, from 5582 and 5595, so Text352 starts at 5608.
        /// </summary>
        public static string Text350()
        {
            return Cache[350] ?? DecodeAt(350, 5582, 13);
        }

        public static string Text351()
        {
            return Cache[351] ?? DecodeAt(351, 5595, 13);
        }

        public static string Text352()
        {
            return Cache[352] ?? DecodeAt(352, 5608, 2);
        }

        public static string Text353()
        {
            return Cache[353] ?? DecodeAt(353, 5610, 15);
        }

        public static string Text354()
        {
            return Cache[354] ?? DecodeAt(354, 5625, 16);
        }

        /// <summary>
        /// 64 bytes from 5641 end at 5704, and Text356 begins at 5705.
        /// </summary>
        public static string Text355()
        {
            return Cache[355] ?? DecodeAt(355, 5641, 64);
        }

        public static string Text356()
        {
            return Cache[356] ?? DecodeAt(356, 5705, 17);
        }

        public static string Text357()
        {
            return Cache[357] ?? DecodeAt(357, 5722, 13);
        }

        public static string Text358()
        {
            return Cache[358] ?? DecodeAt(358, 5735, 4);
        }

        public static string Text359()
        {
            return Cache[359] ?? DecodeAt(359, 5739, 9);
        }

        public static string Text360()
        {
            return Cache[360] ?? DecodeAt(360, 5748, 9);
        }

        /// <summary>
        /// 17 bytes from 5757 end at 5773. Text362 then takes 5 bytes, bringing the offset to 5779.
        /// </summary>
        public static string Text361()
        {
            return Cache[361] ?? DecodeAt(361, 5757, 17);
        }

        public static string Text362()
        {
            return Cache[362] ?? DecodeAt(362, 5774, 5);
        }

        /// <summary>
        /// The longest slice, 372 bytes from 5779 through 6150. Its result is cached like every
        /// other entry, so it is decoded only once unless its slot is set back to null.
        /// </summary>
        public static string Text363()
        {
            return Cache[363] ?? DecodeAt(363, 5779, 372);
        }

        /// <summary>
        /// The last entry: 79 bytes from 6151 end at 6229, so EncodedData must hold at least 6230
        /// bytes. With a shorter buffer this accessor throws ArgumentOutOfRangeException, while
        /// entries that fit still decode. A new entry appended after this one would start at 6230
        /// and need Cache to grow past 365 slots.
        /// </summary>
        public static string Text364()
        {
            return Cache[364] ?? DecodeAt(364, 6151, 79);
        }
    }
}
