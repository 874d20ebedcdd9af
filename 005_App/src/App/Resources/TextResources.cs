/*
 * Serves a fixed set of 339 strings, each stored as a slice of UTF-8 bytes in one shared byte
 * array, and decodes each slice only the first time it is asked for. Each accessor checks its own
 * slot in the shared string array and returns that string if it is set. Otherwise it passes its
 * slot number, byte offset and byte length to the decode helper, which stores the result in that
 * slot and returns it. Both arrays must be assigned before the first accessor runs, because no
 * code here creates or checks them. The slices follow one another with no gaps or overlaps, from
 * byte 0 to byte 3063.
 */
namespace App.Resources
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal partial class TextResources
    {
        /// <summary>
        /// Holds the UTF-8 bytes of every string, one after another in accessor order. The last
        /// accessor reads bytes 3056 to 3063, so the array needs at least 3064 bytes. A shorter
        /// array makes Encoding.GetString throw ArgumentOutOfRangeException when a slice runs past
        /// its end. A null array throws before any decoding. The field is internal and writable, so
        /// it can be replaced at any time. Strings already stored in the cache keep the text from
        /// the bytes that were there when they were first decoded.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// Has one slot per accessor, and slot n belongs to accessor Stringn, so it needs at least
        /// 339 slots (indices 0 to 338). A null slot means that string has not been decoded yet.
        /// The null-coalescing check in each accessor depends on that. Assigning a new array of
        /// nulls makes every string decode again on its next request. A shorter array throws
        /// IndexOutOfRangeException from the accessors whose index is past its end.
        /// </summary>
        internal static string[] StringCache;

        /// <summary>
        /// Decodes length bytes of EncodedData, starting at offset, as UTF-8, and stores the result
        /// in StringCache[index] before returning it. Later calls to the same accessor then find a
        /// non-null slot and skip decoding. The length counts bytes, not characters, so a slice
        /// holding multibyte characters yields a shorter string. For example, 8 bytes that hold two
        /// 3-byte characters and two 1-byte characters give four chars.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing. A
            // slice whose bounds cut through a multibyte character therefore decodes to
            // replacement characters at that edge, not to an error. GetString never returns null,
            // so every stored result marks its slot as filled, even an empty string.
            string text = System.Text.Encoding.UTF8.GetString(TextResources.EncodedData, offset, length);
            // The cache write happens before the return, so the caller and later callers see the
            // same string. No lock is taken. Two threads that both find the slot empty will both
            // decode and both write. The later write replaces the earlier one, and both strings
            // hold the same text as long as EncodedData is unchanged between the two decodes.
            TextResources.StringCache[index] = text;
            return text;
        }

        /// <summary>
        /// Reads the largest slice in the table: 193 bytes starting at offset 0, so bytes 0 to 192.
        /// Every other accessor reads between 3 and 19 bytes.
        /// </summary>
        public static string String0()
        {
            // The ?? operator evaluates DecodeString only when slot 0 is null. After the first
            // call, this line does no more than one array read.
            return TextResources.StringCache[0] ?? TextResources.DecodeString(0, 0, 193);
        }

        /// <summary>
        /// Starts at byte 193, exactly where the 193-byte slice of String0 ends (0 + 193). Each
        /// following accessor likewise starts at the previous offset plus the previous length.
        /// </summary>
        public static string String1()
        {
            // Reads 8 bytes, indices 193 to 200. String2 then starts at 201, which is 193 + 8.
            return TextResources.StringCache[1] ?? TextResources.DecodeString(1, 193, 8);
        }

        public static string String2()
        {
            return TextResources.StringCache[2] ?? TextResources.DecodeString(2, 201, 8);
        }

        public static string String3()
        {
            return TextResources.StringCache[3] ?? TextResources.DecodeString(3, 209, 8);
        }

        /// <summary>
        /// Reads 6 bytes from offset 217 (209 + 8 from String3), ending at byte 222. String5 then
        /// begins at 223.
        /// </summary>
        public static string String4()
        {
            return TextResources.StringCache[4] ?? TextResources.DecodeString(4, 217, 6);
        }

        public static string String5()
        {
            return TextResources.StringCache[5] ?? TextResources.DecodeString(5, 223, 6);
        }

        public static string String6()
        {
            return TextResources.StringCache[6] ?? TextResources.DecodeString(6, 229, 8);
        }

        public static string String7()
        {
            return TextResources.StringCache[7] ?? TextResources.DecodeString(7, 237, 8);
        }

        /// <summary>
        /// Reads 5 bytes, 245 to 249. Its offset comes from String7, which starts at 237 with
        /// length 8: 237 + 8 = 245.
        /// </summary>
        public static string String8()
        {
            return TextResources.StringCache[8] ?? TextResources.DecodeString(8, 245, 5);
        }

        public static string String9()
        {
            return TextResources.StringCache[9] ?? TextResources.DecodeString(9, 250, 7);
        }

        public static string String10()
        {
            return TextResources.StringCache[10] ?? TextResources.DecodeString(10, 257, 6);
        }

        public static string String11()
        {
            return TextResources.StringCache[11] ?? TextResources.DecodeString(11, 263, 7);
        }

        /// <summary>
        /// Reads one of the shortest slices in the table: 3 bytes at offsets 270, 271 and 272.
        /// String13 then starts at 273.
        /// </summary>
        public static string String12()
        {
            return TextResources.StringCache[12] ?? TextResources.DecodeString(12, 270, 3);
        }

        /// <summary>
        /// Reads 12 bytes from 273 to 284. If the table changes, the offsets of every later
        /// accessor shift by the change in this length, which keeps the chain contiguous.
        /// </summary>
        public static string String13()
        {
            return TextResources.StringCache[13] ?? TextResources.DecodeString(13, 273, 12);
        }

        /// <summary>
        /// Reads 14 bytes from 285, ending at byte 298. String15 then has the same length, starting
        /// at 299.
        /// </summary>
        public static string String14()
        {
            return TextResources.StringCache[14] ?? TextResources.DecodeString(14, 285, 14);
        }

        public static string String15()
        {
            return TextResources.StringCache[15] ?? TextResources.DecodeString(15, 299, 14);
        }

        public static string String16()
        {
            return TextResources.StringCache[16] ?? TextResources.DecodeString(16, 313, 7);
        }

        public static string String17()
        {
            return TextResources.StringCache[17] ?? TextResources.DecodeString(17, 320, 9);
        }

        public static string String18()
        {
            return TextResources.StringCache[18] ?? TextResources.DecodeString(18, 329, 9);
        }

        public static string String19()
        {
            return TextResources.StringCache[19] ?? TextResources.DecodeString(19, 338, 9);
        }

        /// <summary>
        /// Reads 11 bytes from offset 347, which is 338 + 9 from String19. The slice ends at byte
        /// 357.
        /// </summary>
        public static string String20()
        {
            return TextResources.StringCache[20] ?? TextResources.DecodeString(20, 347, 11);
        }

        public static string String21()
        {
            return TextResources.StringCache[21] ?? TextResources.DecodeString(21, 358, 11);
        }

        public static string String22()
        {
            return TextResources.StringCache[22] ?? TextResources.DecodeString(22, 369, 8);
        }

        public static string String23()
        {
            return TextResources.StringCache[23] ?? TextResources.DecodeString(23, 377, 10);
        }

        public static string String24()
        {
            return TextResources.StringCache[24] ?? TextResources.DecodeString(24, 387, 10);
        }

        /// <summary>
        /// Reads 5 bytes from 397, the end of String24's 10-byte slice that starts at 387.
        /// </summary>
        public static string String25()
        {
            return TextResources.StringCache[25] ?? TextResources.DecodeString(25, 397, 5);
        }

        public static string String26()
        {
            return TextResources.StringCache[26] ?? TextResources.DecodeString(26, 402, 5);
        }

        public static string String27()
        {
            return TextResources.StringCache[27] ?? TextResources.DecodeString(27, 407, 6);
        }

        public static string String28()
        {
            return TextResources.StringCache[28] ?? TextResources.DecodeString(28, 413, 7);
        }

        /// <summary>
        /// Reads 11 bytes from 420 to 430. The offset is 413 + 7 from String28.
        /// </summary>
        public static string String29()
        {
            return TextResources.StringCache[29] ?? TextResources.DecodeString(29, 420, 11);
        }

        public static string String30()
        {
            return TextResources.StringCache[30] ?? TextResources.DecodeString(30, 431, 9);
        }

        public static string String31()
        {
            return TextResources.StringCache[31] ?? TextResources.DecodeString(31, 440, 9);
        }

        public static string String32()
        {
            return TextResources.StringCache[32] ?? TextResources.DecodeString(32, 449, 7);
        }

        public static string String33()
        {
            return TextResources.StringCache[33] ?? TextResources.DecodeString(33, 456, 9);
        }

        public static string String34()
        {
            return TextResources.StringCache[34] ?? TextResources.DecodeString(34, 465, 9);
        }

        public static string String35()
        {
            return TextResources.StringCache[35] ?? TextResources.DecodeString(35, 474, 8);
        }

        /// <summary>
        /// Reads 12 bytes from 482 to 493. String35 supplied the offset: 474 + 8 = 482.
        /// </summary>
        public static string String36()
        {
            return TextResources.StringCache[36] ?? TextResources.DecodeString(36, 482, 12);
        }

        public static string String37()
        {
            return TextResources.StringCache[37] ?? TextResources.DecodeString(37, 494, 8);
        }

        public static string String38()
        {
            return TextResources.StringCache[38] ?? TextResources.DecodeString(38, 502, 8);
        }

        public static string String39()
        {
            return TextResources.StringCache[39] ?? TextResources.DecodeString(39, 510, 8);
        }

        public static string String40()
        {
            return TextResources.StringCache[40] ?? TextResources.DecodeString(40, 518, 8);
        }

        public static string String41()
        {
            return TextResources.StringCache[41] ?? TextResources.DecodeString(41, 526, 7);
        }

        public static string String42()
        {
            return TextResources.StringCache[42] ?? TextResources.DecodeString(42, 533, 7);
        }

        public static string String43()
        {
            return TextResources.StringCache[43] ?? TextResources.DecodeString(43, 540, 7);
        }

        /// <summary>
        /// Reads 11 bytes from 547, following the 7 bytes that String43 reads from offset 540.
        /// </summary>
        public static string String44()
        {
            return TextResources.StringCache[44] ?? TextResources.DecodeString(44, 547, 11);
        }

        public static string String45()
        {
            return TextResources.StringCache[45] ?? TextResources.DecodeString(45, 558, 9);
        }

        public static string String46()
        {
            return TextResources.StringCache[46] ?? TextResources.DecodeString(46, 567, 9);
        }

        public static string String47()
        {
            return TextResources.StringCache[47] ?? TextResources.DecodeString(47, 576, 7);
        }

        public static string String48()
        {
            return TextResources.StringCache[48] ?? TextResources.DecodeString(48, 583, 7);
        }

        public static string String49()
        {
            return TextResources.StringCache[49] ?? TextResources.DecodeString(49, 590, 7);
        }

        public static string String50()
        {
            return TextResources.StringCache[50] ?? TextResources.DecodeString(50, 597, 9);
        }

        public static string String51()
        {
            return TextResources.StringCache[51] ?? TextResources.DecodeString(51, 606, 9);
        }

        /// <summary>
        /// Reads 6 bytes from 615 to 620. String51 ends here after 9 bytes from offset 606.
        /// </summary>
        public static string String52()
        {
            return TextResources.StringCache[52] ?? TextResources.DecodeString(52, 615, 6);
        }

        public static string String53()
        {
            return TextResources.StringCache[53] ?? TextResources.DecodeString(53, 621, 8);
        }

        public static string String54()
        {
            return TextResources.StringCache[54] ?? TextResources.DecodeString(54, 629, 8);
        }

        /// <summary>
        /// Reads 13 bytes from 637 to 649. String56 then reads another 13 from 650.
        /// </summary>
        public static string String55()
        {
            return TextResources.StringCache[55] ?? TextResources.DecodeString(55, 637, 13);
        }

        public static string String56()
        {
            return TextResources.StringCache[56] ?? TextResources.DecodeString(56, 650, 13);
        }

        /// <summary>
        /// Reads 3 bytes at 663, 664 and 665. The offset is 650 + 13 from String56.
        /// </summary>
        public static string String57()
        {
            return TextResources.StringCache[57] ?? TextResources.DecodeString(57, 663, 3);
        }

        public static string String58()
        {
            return TextResources.StringCache[58] ?? TextResources.DecodeString(58, 666, 5);
        }

        public static string String59()
        {
            return TextResources.StringCache[59] ?? TextResources.DecodeString(59, 671, 5);
        }

        /// <summary>
        /// Reads 11 bytes from 676. String59 ends there after 5 bytes from offset 671.
        /// </summary>
        public static string String60()
        {
            return TextResources.StringCache[60] ?? TextResources.DecodeString(60, 676, 11);
        }

        public static string String61()
        {
            return TextResources.StringCache[61] ?? TextResources.DecodeString(61, 687, 11);
        }

        public static string String62()
        {
            return TextResources.StringCache[62] ?? TextResources.DecodeString(62, 698, 10);
        }

        public static string String63()
        {
            return TextResources.StringCache[63] ?? TextResources.DecodeString(63, 708, 10);
        }

        public static string String64()
        {
            return TextResources.StringCache[64] ?? TextResources.DecodeString(64, 718, 8);
        }

        public static string String65()
        {
            return TextResources.StringCache[65] ?? TextResources.DecodeString(65, 726, 10);
        }

        public static string String66()
        {
            return TextResources.StringCache[66] ?? TextResources.DecodeString(66, 736, 10);
        }

        /// <summary>
        /// Reads 12 bytes from 746 to 757. It follows String66, which reads 10 bytes from offset
        /// 736.
        /// </summary>
        public static string String67()
        {
            return TextResources.StringCache[67] ?? TextResources.DecodeString(67, 746, 12);
        }

        public static string String68()
        {
            return TextResources.StringCache[68] ?? TextResources.DecodeString(68, 758, 12);
        }

        /// <summary>
        /// Reads 13 bytes from 770 to 782. String70 then reads 13 more from 783.
        /// </summary>
        public static string String69()
        {
            return TextResources.StringCache[69] ?? TextResources.DecodeString(69, 770, 13);
        }

        public static string String70()
        {
            return TextResources.StringCache[70] ?? TextResources.DecodeString(70, 783, 13);
        }

        public static string String71()
        {
            return TextResources.StringCache[71] ?? TextResources.DecodeString(71, 796, 8);
        }

        public static string String72()
        {
            return TextResources.StringCache[72] ?? TextResources.DecodeString(72, 804, 8);
        }

        /// <summary>
        /// Reads 5 bytes from 812 to 816. String72 supplied the offset: 804 + 8.
        /// </summary>
        public static string String73()
        {
            return TextResources.StringCache[73] ?? TextResources.DecodeString(73, 812, 5);
        }

        public static string String74()
        {
            return TextResources.StringCache[74] ?? TextResources.DecodeString(74, 817, 7);
        }

        public static string String75()
        {
            return TextResources.StringCache[75] ?? TextResources.DecodeString(75, 824, 7);
        }

        public static string String76()
        {
            return TextResources.StringCache[76] ?? TextResources.DecodeString(76, 831, 12);
        }

        public static string String77()
        {
            return TextResources.StringCache[77] ?? TextResources.DecodeString(77, 843, 9);
        }

        /// <summary>
        /// Reads 17 bytes from 852 to 868. Only String141 and String142 read more among the
        /// accessors after String0. The next slice starts at 869 = 852 + 17.
        /// </summary>
        public static string String78()
        {
            return TextResources.StringCache[78] ?? TextResources.DecodeString(78, 852, 17);
        }

        /// <summary>
        /// Reads 11 bytes from 869 to 879. String80 repeats that length from 880.
        /// </summary>
        public static string String79()
        {
            return TextResources.StringCache[79] ?? TextResources.DecodeString(79, 869, 11);
        }

        public static string String80()
        {
            return TextResources.StringCache[80] ?? TextResources.DecodeString(80, 880, 11);
        }

        public static string String81()
        {
            return TextResources.StringCache[81] ?? TextResources.DecodeString(81, 891, 9);
        }

        public static string String82()
        {
            return TextResources.StringCache[82] ?? TextResources.DecodeString(82, 900, 10);
        }

        public static string String83()
        {
            return TextResources.StringCache[83] ?? TextResources.DecodeString(83, 910, 10);
        }

        public static string String84()
        {
            return TextResources.StringCache[84] ?? TextResources.DecodeString(84, 920, 9);
        }

        public static string String85()
        {
            return TextResources.StringCache[85] ?? TextResources.DecodeString(85, 929, 9);
        }

        /// <summary>
        /// Reads 9 bytes from 938 to 946, after String85's 9 bytes from offset 929.
        /// </summary>
        public static string String86()
        {
            return TextResources.StringCache[86] ?? TextResources.DecodeString(86, 938, 9);
        }

        public static string String87()
        {
            return TextResources.StringCache[87] ?? TextResources.DecodeString(87, 947, 9);
        }

        public static string String88()
        {
            return TextResources.StringCache[88] ?? TextResources.DecodeString(88, 956, 7);
        }

        public static string String89()
        {
            return TextResources.StringCache[89] ?? TextResources.DecodeString(89, 963, 7);
        }

        public static string String90()
        {
            return TextResources.StringCache[90] ?? TextResources.DecodeString(90, 970, 7);
        }

        public static string String91()
        {
            return TextResources.StringCache[91] ?? TextResources.DecodeString(91, 977, 7);
        }

        /// <summary>
        /// Reads 5 bytes from 984 to 988. String91 ends here after 7 bytes from offset 977.
        /// </summary>
        public static string String92()
        {
            return TextResources.StringCache[92] ?? TextResources.DecodeString(92, 984, 5);
        }

        public static string String93()
        {
            return TextResources.StringCache[93] ?? TextResources.DecodeString(93, 989, 7);
        }

        public static string String94()
        {
            return TextResources.StringCache[94] ?? TextResources.DecodeString(94, 996, 7);
        }

        public static string String95()
        {
            return TextResources.StringCache[95] ?? TextResources.DecodeString(95, 1003, 10);
        }

        public static string String96()
        {
            return TextResources.StringCache[96] ?? TextResources.DecodeString(96, 1013, 10);
        }

        /// <summary>
        /// Reads 5 bytes from 1023 to 1027. The offset is 1013 + 10 from String96.
        /// </summary>
        public static string String97()
        {
            return TextResources.StringCache[97] ?? TextResources.DecodeString(97, 1023, 5);
        }

        public static string String98()
        {
            return TextResources.StringCache[98] ?? TextResources.DecodeString(98, 1028, 9);
        }

        public static string String99()
        {
            return TextResources.StringCache[99] ?? TextResources.DecodeString(99, 1037, 7);
        }

        public static string String100()
        {
            return TextResources.StringCache[100] ?? TextResources.DecodeString(100, 1044, 7);
        }

        /// <summary>
        /// Reads 13 bytes from 1051 to 1063. String102 then takes 13 more from 1064.
        /// </summary>
        public static string String101()
        {
            return TextResources.StringCache[101] ?? TextResources.DecodeString(101, 1051, 13);
        }

        public static string String102()
        {
            return TextResources.StringCache[102] ?? TextResources.DecodeString(102, 1064, 13);
        }

        public static string String103()
        {
            return TextResources.StringCache[103] ?? TextResources.DecodeString(103, 1077, 6);
        }

        public static string String104()
        {
            return TextResources.StringCache[104] ?? TextResources.DecodeString(104, 1083, 8);
        }

        public static string String105()
        {
            return TextResources.StringCache[105] ?? TextResources.DecodeString(105, 1091, 8);
        }

        /// <summary>
        /// Reads 11 bytes from 1099 to 1109, right after String105's 8 bytes at 1091.
        /// </summary>
        public static string String106()
        {
            return TextResources.StringCache[106] ?? TextResources.DecodeString(106, 1099, 11);
        }

        public static string String107()
        {
            return TextResources.StringCache[107] ?? TextResources.DecodeString(107, 1110, 11);
        }

        public static string String108()
        {
            return TextResources.StringCache[108] ?? TextResources.DecodeString(108, 1121, 13);
        }

        public static string String109()
        {
            return TextResources.StringCache[109] ?? TextResources.DecodeString(109, 1134, 13);
        }

        public static string String110()
        {
            return TextResources.StringCache[110] ?? TextResources.DecodeString(110, 1147, 7);
        }

        /// <summary>
        /// Reads 11 bytes from 1154. The accessors from String110 to String115 alternate between
        /// lengths 7 and 11, and each offset still equals the previous offset plus the previous
        /// length.
        /// </summary>
        public static string String111()
        {
            return TextResources.StringCache[111] ?? TextResources.DecodeString(111, 1154, 11);
        }

        public static string String112()
        {
            return TextResources.StringCache[112] ?? TextResources.DecodeString(112, 1165, 7);
        }

        public static string String113()
        {
            return TextResources.StringCache[113] ?? TextResources.DecodeString(113, 1172, 11);
        }

        public static string String114()
        {
            return TextResources.StringCache[114] ?? TextResources.DecodeString(114, 1183, 7);
        }

        public static string String115()
        {
            return TextResources.StringCache[115] ?? TextResources.DecodeString(115, 1190, 11);
        }

        /// <summary>
        /// Reads 8 bytes from 1201 to 1208. The offset is 1190 + 11 from String115.
        /// </summary>
        public static string String116()
        {
            return TextResources.StringCache[116] ?? TextResources.DecodeString(116, 1201, 8);
        }

        public static string String117()
        {
            return TextResources.StringCache[117] ?? TextResources.DecodeString(117, 1209, 8);
        }

        public static string String118()
        {
            return TextResources.StringCache[118] ?? TextResources.DecodeString(118, 1217, 8);
        }

        public static string String119()
        {
            return TextResources.StringCache[119] ?? TextResources.DecodeString(119, 1225, 7);
        }

        public static string String120()
        {
            return TextResources.StringCache[120] ?? TextResources.DecodeString(120, 1232, 9);
        }

        public static string String121()
        {
            return TextResources.StringCache[121] ?? TextResources.DecodeString(121, 1241, 9);
        }

        public static string String122()
        {
            return TextResources.StringCache[122] ?? TextResources.DecodeString(122, 1250, 8);
        }

        public static string String123()
        {
            return TextResources.StringCache[123] ?? TextResources.DecodeString(123, 1258, 8);
        }

        public static string String124()
        {
            return TextResources.StringCache[124] ?? TextResources.DecodeString(124, 1266, 10);
        }

        public static string String125()
        {
            return TextResources.StringCache[125] ?? TextResources.DecodeString(125, 1276, 10);
        }

        /// <summary>
        /// Reads 14 bytes from 1286 to 1299. String127 reads the next 14 from 1300.
        /// </summary>
        public static string String126()
        {
            return TextResources.StringCache[126] ?? TextResources.DecodeString(126, 1286, 14);
        }

        public static string String127()
        {
            return TextResources.StringCache[127] ?? TextResources.DecodeString(127, 1300, 14);
        }

        public static string String128()
        {
            return TextResources.StringCache[128] ?? TextResources.DecodeString(128, 1314, 6);
        }

        public static string String129()
        {
            return TextResources.StringCache[129] ?? TextResources.DecodeString(129, 1320, 8);
        }

        public static string String130()
        {
            return TextResources.StringCache[130] ?? TextResources.DecodeString(130, 1328, 8);
        }

        /// <summary>
        /// Reads 6 bytes from 1336 to 1341. String130 supplied the offset: 1328 + 8.
        /// </summary>
        public static string String131()
        {
            return TextResources.StringCache[131] ?? TextResources.DecodeString(131, 1336, 6);
        }

        public static string String132()
        {
            return TextResources.StringCache[132] ?? TextResources.DecodeString(132, 1342, 8);
        }

        public static string String133()
        {
            return TextResources.StringCache[133] ?? TextResources.DecodeString(133, 1350, 8);
        }

        public static string String134()
        {
            return TextResources.StringCache[134] ?? TextResources.DecodeString(134, 1358, 8);
        }

        public static string String135()
        {
            return TextResources.StringCache[135] ?? TextResources.DecodeString(135, 1366, 8);
        }

        /// <summary>
        /// Reads 6 bytes from 1374 to 1379. It is the first of three consecutive 6-byte slices,
        /// which end at byte 1391.
        /// </summary>
        public static string String136()
        {
            return TextResources.StringCache[136] ?? TextResources.DecodeString(136, 1374, 6);
        }

        public static string String137()
        {
            return TextResources.StringCache[137] ?? TextResources.DecodeString(137, 1380, 6);
        }

        public static string String138()
        {
            return TextResources.StringCache[138] ?? TextResources.DecodeString(138, 1386, 6);
        }

        public static string String139()
        {
            return TextResources.StringCache[139] ?? TextResources.DecodeString(139, 1392, 8);
        }

        public static string String140()
        {
            return TextResources.StringCache[140] ?? TextResources.DecodeString(140, 1400, 8);
        }

        /// <summary>
        /// Reads the longest slice after String0: 19 bytes from 1408 to 1426. Even when this slice
        /// is all ASCII, the decoded string has at most 19 chars.
        /// </summary>
        public static string String141()
        {
            return TextResources.StringCache[141] ?? TextResources.DecodeString(141, 1408, 19);
        }

        /// <summary>
        /// Reads another 19 bytes, from 1427 (1408 + 19) to 1445. String143 then starts at 1446.
        /// </summary>
        public static string String142()
        {
            return TextResources.StringCache[142] ?? TextResources.DecodeString(142, 1427, 19);
        }

        public static string String143()
        {
            return TextResources.StringCache[143] ?? TextResources.DecodeString(143, 1446, 8);
        }

        public static string String144()
        {
            return TextResources.StringCache[144] ?? TextResources.DecodeString(144, 1454, 12);
        }

        public static string String145()
        {
            return TextResources.StringCache[145] ?? TextResources.DecodeString(145, 1466, 10);
        }

        public static string String146()
        {
            return TextResources.StringCache[146] ?? TextResources.DecodeString(146, 1476, 10);
        }

        /// <summary>
        /// Reads 11 bytes from 1486. String147 to String153 form a run of seven 11-byte slices
        /// ending at byte 1562.
        /// </summary>
        public static string String147()
        {
            return TextResources.StringCache[147] ?? TextResources.DecodeString(147, 1486, 11);
        }

        public static string String148()
        {
            return TextResources.StringCache[148] ?? TextResources.DecodeString(148, 1497, 11);
        }

        public static string String149()
        {
            return TextResources.StringCache[149] ?? TextResources.DecodeString(149, 1508, 11);
        }

        public static string String150()
        {
            return TextResources.StringCache[150] ?? TextResources.DecodeString(150, 1519, 11);
        }

        public static string String151()
        {
            return TextResources.StringCache[151] ?? TextResources.DecodeString(151, 1530, 11);
        }

        public static string String152()
        {
            return TextResources.StringCache[152] ?? TextResources.DecodeString(152, 1541, 11);
        }

        public static string String153()
        {
            return TextResources.StringCache[153] ?? TextResources.DecodeString(153, 1552, 11);
        }

        /// <summary>
        /// Reads 9 bytes from 1563, where the run of 11-byte slices ends (1552 + 11).
        /// </summary>
        public static string String154()
        {
            return TextResources.StringCache[154] ?? TextResources.DecodeString(154, 1563, 9);
        }

        public static string String155()
        {
            return TextResources.StringCache[155] ?? TextResources.DecodeString(155, 1572, 9);
        }

        public static string String156()
        {
            return TextResources.StringCache[156] ?? TextResources.DecodeString(156, 1581, 9);
        }

        public static string String157()
        {
            return TextResources.StringCache[157] ?? TextResources.DecodeString(157, 1590, 9);
        }

        /// <summary>
        /// Reads 3 bytes at 1599, 1600 and 1601. The offset is 1590 + 9 from String157.
        /// </summary>
        public static string String158()
        {
            return TextResources.StringCache[158] ?? TextResources.DecodeString(158, 1599, 3);
        }

        public static string String159()
        {
            return TextResources.StringCache[159] ?? TextResources.DecodeString(159, 1602, 5);
        }

        public static string String160()
        {
            return TextResources.StringCache[160] ?? TextResources.DecodeString(160, 1607, 5);
        }

        /// <summary>
        /// Reads 4 bytes from 1612 to 1615, after String160's 5 bytes at 1607.
        /// </summary>
        public static string String161()
        {
            return TextResources.StringCache[161] ?? TextResources.DecodeString(161, 1612, 4);
        }

        public static string String162()
        {
            return TextResources.StringCache[162] ?? TextResources.DecodeString(162, 1616, 10);
        }

        public static string String163()
        {
            return TextResources.StringCache[163] ?? TextResources.DecodeString(163, 1626, 10);
        }

        /// <summary>
        /// Reads 12 bytes from 1636 to 1647. The offset is 1626 + 10 from String163.
        /// </summary>
        public static string String164()
        {
            return TextResources.StringCache[164] ?? TextResources.DecodeString(164, 1636, 12);
        }

        public static string String165()
        {
            return TextResources.StringCache[165] ?? TextResources.DecodeString(165, 1648, 12);
        }

        public static string String166()
        {
            return TextResources.StringCache[166] ?? TextResources.DecodeString(166, 1660, 5);
        }

        public static string String167()
        {
            return TextResources.StringCache[167] ?? TextResources.DecodeString(167, 1665, 7);
        }

        public static string String168()
        {
            return TextResources.StringCache[168] ?? TextResources.DecodeString(168, 1672, 7);
        }

        public static string String169()
        {
            return TextResources.StringCache[169] ?? TextResources.DecodeString(169, 1679, 9);
        }

        /// <summary>
        /// Reads 9 bytes from 1688 to 1696. String169 ends here after 9 bytes from 1679.
        /// </summary>
        public static string String170()
        {
            return TextResources.StringCache[170] ?? TextResources.DecodeString(170, 1688, 9);
        }

        public static string String171()
        {
            return TextResources.StringCache[171] ?? TextResources.DecodeString(171, 1697, 8);
        }

        public static string String172()
        {
            return TextResources.StringCache[172] ?? TextResources.DecodeString(172, 1705, 8);
        }

        public static string String173()
        {
            return TextResources.StringCache[173] ?? TextResources.DecodeString(173, 1713, 9);
        }

        public static string String174()
        {
            return TextResources.StringCache[174] ?? TextResources.DecodeString(174, 1722, 9);
        }

        public static string String175()
        {
            return TextResources.StringCache[175] ?? TextResources.DecodeString(175, 1731, 7);
        }

        public static string String176()
        {
            return TextResources.StringCache[176] ?? TextResources.DecodeString(176, 1738, 7);
        }

        /// <summary>
        /// Reads 10 bytes from 1745 to 1754. String176 supplied the offset: 1738 + 7.
        /// </summary>
        public static string String177()
        {
            return TextResources.StringCache[177] ?? TextResources.DecodeString(177, 1745, 10);
        }

        public static string String178()
        {
            return TextResources.StringCache[178] ?? TextResources.DecodeString(178, 1755, 10);
        }

        public static string String179()
        {
            return TextResources.StringCache[179] ?? TextResources.DecodeString(179, 1765, 6);
        }

        public static string String180()
        {
            return TextResources.StringCache[180] ?? TextResources.DecodeString(180, 1771, 8);
        }

        public static string String181()
        {
            return TextResources.StringCache[181] ?? TextResources.DecodeString(181, 1779, 8);
        }

        public static string String182()
        {
            return TextResources.StringCache[182] ?? TextResources.DecodeString(182, 1787, 5);
        }

        public static string String183()
        {
            return TextResources.StringCache[183] ?? TextResources.DecodeString(183, 1792, 7);
        }

        public static string String184()
        {
            return TextResources.StringCache[184] ?? TextResources.DecodeString(184, 1799, 7);
        }

        public static string String185()
        {
            return TextResources.StringCache[185] ?? TextResources.DecodeString(185, 1806, 6);
        }

        public static string String186()
        {
            return TextResources.StringCache[186] ?? TextResources.DecodeString(186, 1812, 6);
        }

        /// <summary>
        /// Reads 13 bytes from 1818 to 1830. String188 then reads only 4 bytes from 1831.
        /// </summary>
        public static string String187()
        {
            return TextResources.StringCache[187] ?? TextResources.DecodeString(187, 1818, 13);
        }

        /// <summary>
        /// Reads 4 bytes from 1831 to 1834. The offset is 1818 + 13.
        /// </summary>
        public static string String188()
        {
            return TextResources.StringCache[188] ?? TextResources.DecodeString(188, 1831, 4);
        }

        public static string String189()
        {
            return TextResources.StringCache[189] ?? TextResources.DecodeString(189, 1835, 6);
        }

        public static string String190()
        {
            return TextResources.StringCache[190] ?? TextResources.DecodeString(190, 1841, 6);
        }

        public static string String191()
        {
            return TextResources.StringCache[191] ?? TextResources.DecodeString(191, 1847, 7);
        }

        public static string String192()
        {
            return TextResources.StringCache[192] ?? TextResources.DecodeString(192, 1854, 7);
        }

        public static string String193()
        {
            return TextResources.StringCache[193] ?? TextResources.DecodeString(193, 1861, 5);
        }

        /// <summary>
        /// Reads 9 bytes from 1866 to 1874, after String193's 5 bytes at 1861.
        /// </summary>
        public static string String194()
        {
            return TextResources.StringCache[194] ?? TextResources.DecodeString(194, 1866, 9);
        }

        public static string String195()
        {
            return TextResources.StringCache[195] ?? TextResources.DecodeString(195, 1875, 7);
        }

        public static string String196()
        {
            return TextResources.StringCache[196] ?? TextResources.DecodeString(196, 1882, 7);
        }

        public static string String197()
        {
            return TextResources.StringCache[197] ?? TextResources.DecodeString(197, 1889, 5);
        }

        public static string String198()
        {
            return TextResources.StringCache[198] ?? TextResources.DecodeString(198, 1894, 7);
        }

        public static string String199()
        {
            return TextResources.StringCache[199] ?? TextResources.DecodeString(199, 1901, 7);
        }

        public static string String200()
        {
            return TextResources.StringCache[200] ?? TextResources.DecodeString(200, 1908, 7);
        }

        public static string String201()
        {
            return TextResources.StringCache[201] ?? TextResources.DecodeString(201, 1915, 9);
        }

        public static string String202()
        {
            return TextResources.StringCache[202] ?? TextResources.DecodeString(202, 1924, 9);
        }

        /// <summary>
        /// Reads 4 bytes from 1933 to 1936. The offset is 1924 + 9 from String202.
        /// </summary>
        public static string String203()
        {
            return TextResources.StringCache[203] ?? TextResources.DecodeString(203, 1933, 4);
        }

        public static string String204()
        {
            return TextResources.StringCache[204] ?? TextResources.DecodeString(204, 1937, 6);
        }

        /// <summary>
        /// Reads 13 bytes from 1943 to 1955, following String204's 6 bytes at 1937.
        /// </summary>
        public static string String205()
        {
            return TextResources.StringCache[205] ?? TextResources.DecodeString(205, 1943, 13);
        }

        public static string String206()
        {
            return TextResources.StringCache[206] ?? TextResources.DecodeString(206, 1956, 6);
        }

        public static string String207()
        {
            return TextResources.StringCache[207] ?? TextResources.DecodeString(207, 1962, 4);
        }

        public static string String208()
        {
            return TextResources.StringCache[208] ?? TextResources.DecodeString(208, 1966, 6);
        }

        public static string String209()
        {
            return TextResources.StringCache[209] ?? TextResources.DecodeString(209, 1972, 6);
        }

        public static string String210()
        {
            return TextResources.StringCache[210] ?? TextResources.DecodeString(210, 1978, 4);
        }

        /// <summary>
        /// Reads 11 bytes from 1982. The next accessor, String212, reads 12, so this neighbouring
        /// pair does not share a length.
        /// </summary>
        public static string String211()
        {
            return TextResources.StringCache[211] ?? TextResources.DecodeString(211, 1982, 11);
        }

        public static string String212()
        {
            return TextResources.StringCache[212] ?? TextResources.DecodeString(212, 1993, 12);
        }

        public static string String213()
        {
            return TextResources.StringCache[213] ?? TextResources.DecodeString(213, 2005, 7);
        }

        public static string String214()
        {
            return TextResources.StringCache[214] ?? TextResources.DecodeString(214, 2012, 7);
        }

        public static string String215()
        {
            return TextResources.StringCache[215] ?? TextResources.DecodeString(215, 2019, 7);
        }

        public static string String216()
        {
            return TextResources.StringCache[216] ?? TextResources.DecodeString(216, 2026, 7);
        }

        public static string String217()
        {
            return TextResources.StringCache[217] ?? TextResources.DecodeString(217, 2033, 8);
        }

        public static string String218()
        {
            return TextResources.StringCache[218] ?? TextResources.DecodeString(218, 2041, 8);
        }

        /// <summary>
        /// Reads 10 bytes from 2049 to 2058. The offset is 2041 + 8 from String218.
        /// </summary>
        public static string String219()
        {
            return TextResources.StringCache[219] ?? TextResources.DecodeString(219, 2049, 10);
        }

        public static string String220()
        {
            return TextResources.StringCache[220] ?? TextResources.DecodeString(220, 2059, 10);
        }

        /// <summary>
        /// Reads 4 bytes from 2069 to 2072. String220 ends there after 10 bytes from 2059.
        /// </summary>
        public static string String221()
        {
            return TextResources.StringCache[221] ?? TextResources.DecodeString(221, 2069, 4);
        }

        public static string String222()
        {
            return TextResources.StringCache[222] ?? TextResources.DecodeString(222, 2073, 8);
        }

        public static string String223()
        {
            return TextResources.StringCache[223] ?? TextResources.DecodeString(223, 2081, 6);
        }

        public static string String224()
        {
            return TextResources.StringCache[224] ?? TextResources.DecodeString(224, 2087, 6);
        }

        public static string String225()
        {
            return TextResources.StringCache[225] ?? TextResources.DecodeString(225, 2093, 9);
        }

        public static string String226()
        {
            return TextResources.StringCache[226] ?? TextResources.DecodeString(226, 2102, 9);
        }

        /// <summary>
        /// Reads 4 bytes from 2111 to 2114, after String226's 9 bytes at 2102.
        /// </summary>
        public static string String227()
        {
            return TextResources.StringCache[227] ?? TextResources.DecodeString(227, 2111, 4);
        }

        public static string String228()
        {
            return TextResources.StringCache[228] ?? TextResources.DecodeString(228, 2115, 6);
        }

        public static string String229()
        {
            return TextResources.StringCache[229] ?? TextResources.DecodeString(229, 2121, 6);
        }

        public static string String230()
        {
            return TextResources.StringCache[230] ?? TextResources.DecodeString(230, 2127, 5);
        }

        public static string String231()
        {
            return TextResources.StringCache[231] ?? TextResources.DecodeString(231, 2132, 7);
        }

        public static string String232()
        {
            return TextResources.StringCache[232] ?? TextResources.DecodeString(232, 2139, 7);
        }

        /// <summary>
        /// Reads 8 bytes from 2146. String233 to String236 are four 8-byte slices covering bytes
        /// 2146 to 2177.
        /// </summary>
        public static string String233()
        {
            return TextResources.StringCache[233] ?? TextResources.DecodeString(233, 2146, 8);
        }

        public static string String234()
        {
            return TextResources.StringCache[234] ?? TextResources.DecodeString(234, 2154, 8);
        }

        public static string String235()
        {
            return TextResources.StringCache[235] ?? TextResources.DecodeString(235, 2162, 8);
        }

        public static string String236()
        {
            return TextResources.StringCache[236] ?? TextResources.DecodeString(236, 2170, 8);
        }

        public static string String237()
        {
            return TextResources.StringCache[237] ?? TextResources.DecodeString(237, 2178, 9);
        }

        public static string String238()
        {
            return TextResources.StringCache[238] ?? TextResources.DecodeString(238, 2187, 9);
        }

        public static string String239()
        {
            return TextResources.StringCache[239] ?? TextResources.DecodeString(239, 2196, 10);
        }

        public static string String240()
        {
            return TextResources.StringCache[240] ?? TextResources.DecodeString(240, 2206, 10);
        }

        public static string String241()
        {
            return TextResources.StringCache[241] ?? TextResources.DecodeString(241, 2216, 8);
        }

        /// <summary>
        /// Reads 12 bytes from 2224 to 2235. The offset is 2216 + 8 from String241.
        /// </summary>
        public static string String242()
        {
            return TextResources.StringCache[242] ?? TextResources.DecodeString(242, 2224, 12);
        }

        public static string String243()
        {
            return TextResources.StringCache[243] ?? TextResources.DecodeString(243, 2236, 7);
        }

        public static string String244()
        {
            return TextResources.StringCache[244] ?? TextResources.DecodeString(244, 2243, 8);
        }

        public static string String245()
        {
            return TextResources.StringCache[245] ?? TextResources.DecodeString(245, 2251, 8);
        }

        public static string String246()
        {
            return TextResources.StringCache[246] ?? TextResources.DecodeString(246, 2259, 4);
        }

        public static string String247()
        {
            return TextResources.StringCache[247] ?? TextResources.DecodeString(247, 2263, 6);
        }

        /// <summary>
        /// Reads 13 bytes from 2269 to 2281, following String247's 6 bytes at 2263.
        /// </summary>
        public static string String248()
        {
            return TextResources.StringCache[248] ?? TextResources.DecodeString(248, 2269, 13);
        }

        public static string String249()
        {
            return TextResources.StringCache[249] ?? TextResources.DecodeString(249, 2282, 6);
        }

        public static string String250()
        {
            return TextResources.StringCache[250] ?? TextResources.DecodeString(250, 2288, 9);
        }

        /// <summary>
        /// Reads 3 bytes at 2297, 2298 and 2299. String250 supplied the offset: 2288 + 9.
        /// </summary>
        public static string String251()
        {
            return TextResources.StringCache[251] ?? TextResources.DecodeString(251, 2297, 3);
        }

        public static string String252()
        {
            return TextResources.StringCache[252] ?? TextResources.DecodeString(252, 2300, 5);
        }

        public static string String253()
        {
            return TextResources.StringCache[253] ?? TextResources.DecodeString(253, 2305, 5);
        }

        public static string String254()
        {
            return TextResources.StringCache[254] ?? TextResources.DecodeString(254, 2310, 5);
        }

        /// <summary>
        /// Reads 9 bytes from 2315. String255 to String258 are four 9-byte slices ending at byte
        /// 2350.
        /// </summary>
        public static string String255()
        {
            return TextResources.StringCache[255] ?? TextResources.DecodeString(255, 2315, 9);
        }

        public static string String256()
        {
            return TextResources.StringCache[256] ?? TextResources.DecodeString(256, 2324, 9);
        }

        public static string String257()
        {
            return TextResources.StringCache[257] ?? TextResources.DecodeString(257, 2333, 9);
        }

        public static string String258()
        {
            return TextResources.StringCache[258] ?? TextResources.DecodeString(258, 2342, 9);
        }

        /// <summary>
        /// Reads 12 bytes from 2351 to 2362. String260 then reads 12 more from 2363.
        /// </summary>
        public static string String259()
        {
            return TextResources.StringCache[259] ?? TextResources.DecodeString(259, 2351, 12);
        }

        public static string String260()
        {
            return TextResources.StringCache[260] ?? TextResources.DecodeString(260, 2363, 12);
        }

        public static string String261()
        {
            return TextResources.StringCache[261] ?? TextResources.DecodeString(261, 2375, 4);
        }

        public static string String262()
        {
            return TextResources.StringCache[262] ?? TextResources.DecodeString(262, 2379, 6);
        }

        public static string String263()
        {
            return TextResources.StringCache[263] ?? TextResources.DecodeString(263, 2385, 6);
        }

        public static string String264()
        {
            return TextResources.StringCache[264] ?? TextResources.DecodeString(264, 2391, 10);
        }

        public static string String265()
        {
            return TextResources.StringCache[265] ?? TextResources.DecodeString(265, 2401, 10);
        }

        /// <summary>
        /// Reads 5 bytes from 2411 to 2415. The offset is 2401 + 10 from String265.
        /// </summary>
        public static string String266()
        {
            return TextResources.StringCache[266] ?? TextResources.DecodeString(266, 2411, 5);
        }

        public static string String267()
        {
            return TextResources.StringCache[267] ?? TextResources.DecodeString(267, 2416, 8);
        }

        public static string String268()
        {
            return TextResources.StringCache[268] ?? TextResources.DecodeString(268, 2424, 8);
        }

        public static string String269()
        {
            return TextResources.StringCache[269] ?? TextResources.DecodeString(269, 2432, 5);
        }

        public static string String270()
        {
            return TextResources.StringCache[270] ?? TextResources.DecodeString(270, 2437, 8);
        }

        public static string String271()
        {
            return TextResources.StringCache[271] ?? TextResources.DecodeString(271, 2445, 8);
        }

        public static string String272()
        {
            return TextResources.StringCache[272] ?? TextResources.DecodeString(272, 2453, 8);
        }

        /// <summary>
        /// Reads 10 bytes from 2461 to 2470. String272 ends here after 8 bytes from 2453.
        /// </summary>
        public static string String273()
        {
            return TextResources.StringCache[273] ?? TextResources.DecodeString(273, 2461, 10);
        }

        public static string String274()
        {
            return TextResources.StringCache[274] ?? TextResources.DecodeString(274, 2471, 10);
        }

        public static string String275()
        {
            return TextResources.StringCache[275] ?? TextResources.DecodeString(275, 2481, 7);
        }

        public static string String276()
        {
            return TextResources.StringCache[276] ?? TextResources.DecodeString(276, 2488, 7);
        }

        public static string String277()
        {
            return TextResources.StringCache[277] ?? TextResources.DecodeString(277, 2495, 7);
        }

        public static string String278()
        {
            return TextResources.StringCache[278] ?? TextResources.DecodeString(278, 2502, 9);
        }

        public static string String279()
        {
            return TextResources.StringCache[279] ?? TextResources.DecodeString(279, 2511, 9);
        }

        public static string String280()
        {
            return TextResources.StringCache[280] ?? TextResources.DecodeString(280, 2520, 6);
        }

        public static string String281()
        {
            return TextResources.StringCache[281] ?? TextResources.DecodeString(281, 2526, 6);
        }

        /// <summary>
        /// Reads 14 bytes from 2532 to 2545. String283 reads the next 14 from 2546.
        /// </summary>
        public static string String282()
        {
            return TextResources.StringCache[282] ?? TextResources.DecodeString(282, 2532, 14);
        }

        public static string String283()
        {
            return TextResources.StringCache[283] ?? TextResources.DecodeString(283, 2546, 14);
        }

        /// <summary>
        /// Reads 13 bytes from 2560 (2546 + 14) to 2572. String285 then reads 13 more.
        /// </summary>
        public static string String284()
        {
            return TextResources.StringCache[284] ?? TextResources.DecodeString(284, 2560, 13);
        }

        public static string String285()
        {
            return TextResources.StringCache[285] ?? TextResources.DecodeString(285, 2573, 13);
        }

        public static string String286()
        {
            return TextResources.StringCache[286] ?? TextResources.DecodeString(286, 2586, 4);
        }

        public static string String287()
        {
            return TextResources.StringCache[287] ?? TextResources.DecodeString(287, 2590, 6);
        }

        public static string String288()
        {
            return TextResources.StringCache[288] ?? TextResources.DecodeString(288, 2596, 6);
        }

        /// <summary>
        /// Reads 12 bytes from 2602 to 2613. The offset is 2596 + 6 from String288.
        /// </summary>
        public static string String289()
        {
            return TextResources.StringCache[289] ?? TextResources.DecodeString(289, 2602, 12);
        }

        public static string String290()
        {
            return TextResources.StringCache[290] ?? TextResources.DecodeString(290, 2614, 12);
        }

        public static string String291()
        {
            return TextResources.StringCache[291] ?? TextResources.DecodeString(291, 2626, 8);
        }

        public static string String292()
        {
            return TextResources.StringCache[292] ?? TextResources.DecodeString(292, 2634, 10);
        }

        public static string String293()
        {
            return TextResources.StringCache[293] ?? TextResources.DecodeString(293, 2644, 10);
        }

        public static string String294()
        {
            return TextResources.StringCache[294] ?? TextResources.DecodeString(294, 2654, 9);
        }

        public static string String295()
        {
            return TextResources.StringCache[295] ?? TextResources.DecodeString(295, 2663, 5);
        }

        public static string String296()
        {
            return TextResources.StringCache[296] ?? TextResources.DecodeString(296, 2668, 5);
        }

        /// <summary>
        /// Reads 12 bytes from 2673 to 2684, after String296's 5 bytes at 2668.
        /// </summary>
        public static string String297()
        {
            return TextResources.StringCache[297] ?? TextResources.DecodeString(297, 2673, 12);
        }

        public static string String298()
        {
            return TextResources.StringCache[298] ?? TextResources.DecodeString(298, 2685, 12);
        }

        public static string String299()
        {
            return TextResources.StringCache[299] ?? TextResources.DecodeString(299, 2697, 13);
        }

        public static string String300()
        {
            return TextResources.StringCache[300] ?? TextResources.DecodeString(300, 2710, 13);
        }

        /// <summary>
        /// Reads 15 bytes from 2723 to 2737. String302 reads 15 more, ending at byte 2752.
        /// </summary>
        public static string String301()
        {
            return TextResources.StringCache[301] ?? TextResources.DecodeString(301, 2723, 15);
        }

        public static string String302()
        {
            return TextResources.StringCache[302] ?? TextResources.DecodeString(302, 2738, 15);
        }

        public static string String303()
        {
            return TextResources.StringCache[303] ?? TextResources.DecodeString(303, 2753, 9);
        }

        public static string String304()
        {
            return TextResources.StringCache[304] ?? TextResources.DecodeString(304, 2762, 9);
        }

        public static string String305()
        {
            return TextResources.StringCache[305] ?? TextResources.DecodeString(305, 2771, 10);
        }

        public static string String306()
        {
            return TextResources.StringCache[306] ?? TextResources.DecodeString(306, 2781, 10);
        }

        /// <summary>
        /// Reads 12 bytes from 2791 to 2802. String306 supplied the offset: 2781 + 10.
        /// </summary>
        public static string String307()
        {
            return TextResources.StringCache[307] ?? TextResources.DecodeString(307, 2791, 12);
        }

        public static string String308()
        {
            return TextResources.StringCache[308] ?? TextResources.DecodeString(308, 2803, 12);
        }

        /// <summary>
        /// Reads 14 bytes from 2815 to 2828. String310 reads 14 more from 2829, ending at byte
        /// 2842.
        /// </summary>
        public static string String309()
        {
            return TextResources.StringCache[309] ?? TextResources.DecodeString(309, 2815, 14);
        }

        public static string String310()
        {
            return TextResources.StringCache[310] ?? TextResources.DecodeString(310, 2829, 14);
        }

        public static string String311()
        {
            return TextResources.StringCache[311] ?? TextResources.DecodeString(311, 2843, 7);
        }

        public static string String312()
        {
            return TextResources.StringCache[312] ?? TextResources.DecodeString(312, 2850, 9);
        }

        public static string String313()
        {
            return TextResources.StringCache[313] ?? TextResources.DecodeString(313, 2859, 9);
        }

        public static string String314()
        {
            return TextResources.StringCache[314] ?? TextResources.DecodeString(314, 2868, 8);
        }

        public static string String315()
        {
            return TextResources.StringCache[315] ?? TextResources.DecodeString(315, 2876, 10);
        }

        public static string String316()
        {
            return TextResources.StringCache[316] ?? TextResources.DecodeString(316, 2886, 10);
        }

        /// <summary>
        /// Reads 11 bytes from 2896 to 2906. The offset is 2886 + 10 from String316.
        /// </summary>
        public static string String317()
        {
            return TextResources.StringCache[317] ?? TextResources.DecodeString(317, 2896, 11);
        }

        public static string String318()
        {
            return TextResources.StringCache[318] ?? TextResources.DecodeString(318, 2907, 11);
        }

        /// <summary>
        /// Reads 4 bytes from 2918 to 2921, after String318's 11 bytes at 2907.
        /// </summary>
        public static string String319()
        {
            return TextResources.StringCache[319] ?? TextResources.DecodeString(319, 2918, 4);
        }

        public static string String320()
        {
            return TextResources.StringCache[320] ?? TextResources.DecodeString(320, 2922, 8);
        }

        public static string String321()
        {
            return TextResources.StringCache[321] ?? TextResources.DecodeString(321, 2930, 7);
        }

        public static string String322()
        {
            return TextResources.StringCache[322] ?? TextResources.DecodeString(322, 2937, 7);
        }

        public static string String323()
        {
            return TextResources.StringCache[323] ?? TextResources.DecodeString(323, 2944, 5);
        }

        public static string String324()
        {
            return TextResources.StringCache[324] ?? TextResources.DecodeString(324, 2949, 7);
        }

        public static string String325()
        {
            return TextResources.StringCache[325] ?? TextResources.DecodeString(325, 2956, 7);
        }

        public static string String326()
        {
            return TextResources.StringCache[326] ?? TextResources.DecodeString(326, 2963, 5);
        }

        public static string String327()
        {
            return TextResources.StringCache[327] ?? TextResources.DecodeString(327, 2968, 5);
        }

        /// <summary>
        /// Reads 11 bytes from 2973 to 2983. String327 ends there after 5 bytes from 2968.
        /// </summary>
        public static string String328()
        {
            return TextResources.StringCache[328] ?? TextResources.DecodeString(328, 2973, 11);
        }

        public static string String329()
        {
            return TextResources.StringCache[329] ?? TextResources.DecodeString(329, 2984, 11);
        }

        public static string String330()
        {
            return TextResources.StringCache[330] ?? TextResources.DecodeString(330, 2995, 8);
        }

        public static string String331()
        {
            return TextResources.StringCache[331] ?? TextResources.DecodeString(331, 3003, 8);
        }

        /// <summary>
        /// Reads 5 bytes from 3011 to 3015. The offset is 3003 + 8 from String331.
        /// </summary>
        public static string String332()
        {
            return TextResources.StringCache[332] ?? TextResources.DecodeString(332, 3011, 5);
        }

        public static string String333()
        {
            return TextResources.StringCache[333] ?? TextResources.DecodeString(333, 3016, 7);
        }

        public static string String334()
        {
            return TextResources.StringCache[334] ?? TextResources.DecodeString(334, 3023, 7);
        }

        /// <summary>
        /// Reads 9 bytes from 3030 to 3038. String336 reads 9 more from 3039.
        /// </summary>
        public static string String335()
        {
            return TextResources.StringCache[335] ?? TextResources.DecodeString(335, 3030, 9);
        }

        public static string String336()
        {
            return TextResources.StringCache[336] ?? TextResources.DecodeString(336, 3039, 9);
        }

        public static string String337()
        {
            return TextResources.StringCache[337] ?? TextResources.DecodeString(337, 3048, 8);
        }

        /// <summary>
        /// Reads the final slice: 8 bytes from 3056 to 3063. The offset is 3048 + 8 from String337,
        /// and 3056 + 8 = 3064 is the smallest length EncodedData can have for every accessor to
        /// succeed.
        /// </summary>
        public static string String338()
        {
            // Slot 338 is the highest index any accessor touches. That is why StringCache needs at
            // least 339 elements, and why a shorter array fails here first.
            return TextResources.StringCache[338] ?? TextResources.DecodeString(338, 3056, 8);
        }
    }
}
