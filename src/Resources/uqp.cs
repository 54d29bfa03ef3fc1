/*
 * Returns texts by fixed number through a run of static accessors, GetText11651 to GetText11826.
 * Each reads its own slot of the shared StringCache and, when that slot is null, returns what
 * DecodeString produces for the same number plus two further integers. The accessors don't call
 * each other and need no call order; the only state they touch is StringCache and whatever
 * DecodeString uses. Their second DecodeString arguments form one unbroken chain, each equal to
 * the previous one plus the previous third argument. The rest declares enums, two string constants
 * and the IAccountService and ITextSource interfaces, none with logic of its own.
 */
#nullable disable
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Resources
{
    internal partial class StringResources
    {
        /// <summary>
        /// Static, so callers reach it as StringResources.GetText11651() without an instance;
        /// StringCache and DecodeString must therefore also be static members of this partial
        /// class.
        /// </summary>
        public static string GetText11651()
        {
            // The slot index and DecodeString's first argument are both 11651, as in every
            // accessor here. The chain starts at 490168, and 490168 + 7 = 490175 is where
            // GetText11652 continues. A non-null slot is returned at once and DecodeString is not
            // called.
            return StringCache[11651] ?? DecodeString(11651, 490168, 7);
        }

        public static string GetText11652()
        {
            // Nothing in this accessor writes to StringCache, so a null slot reaches DecodeString
            // on every call unless DecodeString fills the slot itself. The chain continues: 490175
            // + 10 = 490185, the second argument of GetText11653.
            return StringCache[11652] ?? DecodeString(11652, 490175, 10);
        }

        public static string GetText11653()
        {
            return StringCache[11653] ?? DecodeString(11653, 490185, 8);
        }

        public static string GetText11654()
        {
            // Changing either integer here without shifting the pairs after it ends the chain
            // property; 490193 + 10 must stay 490203 for GetText11655 to continue it.
            return StringCache[11654] ?? DecodeString(11654, 490193, 10);
        }

        public static string GetText11655()
        {
            return StringCache[11655] ?? DecodeString(11655, 490203, 9);
        }

        public static string GetText11656()
        {
            return StringCache[11656] ?? DecodeString(11656, 490212, 9);
        }

        public static string GetText11657()
        {
            return StringCache[11657] ?? DecodeString(11657, 490221, 6);
        }

        public static string GetText11658()
        {
            // 5 is among the smallest third arguments in the run; 490227 + 5 = 490232 is the
            // second argument of GetText11659.
            return StringCache[11658] ?? DecodeString(11658, 490227, 5);
        }

        public static string GetText11659()
        {
            return StringCache[11659] ?? DecodeString(11659, 490232, 8);
        }

        public static string GetText11660()
        {
            // No lock guards the read-then-decode step, so two threads that find slot 11660 null
            // at the same time may both call DecodeString with 11660, 490240 and 8.
            return StringCache[11660] ?? DecodeString(11660, 490240, 8);
        }

        public static string GetText11661()
        {
            return StringCache[11661] ?? DecodeString(11661, 490248, 7);
        }

        public static string GetText11662()
        {
            return StringCache[11662] ?? DecodeString(11662, 490255, 11);
        }

        public static string GetText11663()
        {
            return StringCache[11663] ?? DecodeString(11663, 490266, 11);
        }

        public static string GetText11664()
        {
            return StringCache[11664] ?? DecodeString(11664, 490277, 15);
        }

        public static string GetText11665()
        {
            return StringCache[11665] ?? DecodeString(11665, 490292, 9);
        }

        public static string GetText11666()
        {
            return StringCache[11666] ?? DecodeString(11666, 490301, 9);
        }

        public static string GetText11667()
        {
            return StringCache[11667] ?? DecodeString(11667, 490310, 12);
        }

        public static string GetText11668()
        {
            return StringCache[11668] ?? DecodeString(11668, 490322, 13);
        }

        public static string GetText11669()
        {
            return StringCache[11669] ?? DecodeString(11669, 490335, 13);
        }

        public static string GetText11670()
        {
            // 48 is the first third argument above 15 in this run; 490348 + 48 = 490396 gives
            // GetText11671's second argument.
            return StringCache[11670] ?? DecodeString(11670, 490348, 48);
        }

        public static string GetText11671()
        {
            return StringCache[11671] ?? DecodeString(11671, 490396, 62);
        }

        public static string GetText11672()
        {
            return StringCache[11672] ?? DecodeString(11672, 490458, 27);
        }

        public static string GetText11673()
        {
            // 92 is the largest third argument so far; 490485 + 92 = 490577 is the second argument
            // of GetText11674.
            return StringCache[11673] ?? DecodeString(11673, 490485, 92);
        }

        public static string GetText11674()
        {
            return StringCache[11674] ?? DecodeString(11674, 490577, 25);
        }

        public static string GetText11675()
        {
            return StringCache[11675] ?? DecodeString(11675, 490602, 18);
        }

        public static string GetText11676()
        {
            return StringCache[11676] ?? DecodeString(11676, 490620, 54);
        }

        public static string GetText11677()
        {
            return StringCache[11677] ?? DecodeString(11677, 490674, 51);
        }

        public static string GetText11678()
        {
            return StringCache[11678] ?? DecodeString(11678, 490725, 44);
        }

        public static string GetText11679()
        {
            return StringCache[11679] ?? DecodeString(11679, 490769, 44);
        }

        public static string GetText11680()
        {
            return StringCache[11680] ?? DecodeString(11680, 490813, 47);
        }

        public static string GetText11681()
        {
            return StringCache[11681] ?? DecodeString(11681, 490860, 39);
        }

        public static string GetText11682()
        {
            return StringCache[11682] ?? DecodeString(11682, 490899, 27);
        }

        public static string GetText11683()
        {
            return StringCache[11683] ?? DecodeString(11683, 490926, 41);
        }

        public static string GetText11684()
        {
            return StringCache[11684] ?? DecodeString(11684, 490967, 53);
        }

        public static string GetText11685()
        {
            return StringCache[11685] ?? DecodeString(11685, 491020, 33);
        }

        public static string GetText11686()
        {
            return StringCache[11686] ?? DecodeString(11686, 491053, 58);
        }

        public static string GetText11687()
        {
            return StringCache[11687] ?? DecodeString(11687, 491111, 52);
        }

        public static string GetText11688()
        {
            return StringCache[11688] ?? DecodeString(11688, 491163, 29);
        }

        public static string GetText11689()
        {
            // The third argument drops back to 7 after a run of larger values; 491192 + 7 = 491199
            // for GetText11690.
            return StringCache[11689] ?? DecodeString(11689, 491192, 7);
        }

        public static string GetText11690()
        {
            return StringCache[11690] ?? DecodeString(11690, 491199, 19);
        }

        public static string GetText11691()
        {
            return StringCache[11691] ?? DecodeString(11691, 491218, 39);
        }

        public static string GetText11692()
        {
            return StringCache[11692] ?? DecodeString(11692, 491257, 42);
        }

        public static string GetText11693()
        {
            return StringCache[11693] ?? DecodeString(11693, 491299, 40);
        }

        public static string GetText11694()
        {
            return StringCache[11694] ?? DecodeString(11694, 491339, 21);
        }

        public static string GetText11695()
        {
            return StringCache[11695] ?? DecodeString(11695, 491360, 9);
        }

        public static string GetText11696()
        {
            return StringCache[11696] ?? DecodeString(11696, 491369, 15);
        }

        public static string GetText11697()
        {
            return StringCache[11697] ?? DecodeString(11697, 491384, 34);
        }

        public static string GetText11698()
        {
            return StringCache[11698] ?? DecodeString(11698, 491418, 18);
        }

        public static string GetText11699()
        {
            return StringCache[11699] ?? DecodeString(11699, 491436, 50);
        }

        public static string GetText11700()
        {
            return StringCache[11700] ?? DecodeString(11700, 491486, 23);
        }

        public static string GetText11701()
        {
            return StringCache[11701] ?? DecodeString(11701, 491509, 10);
        }

        public static string GetText11702()
        {
            return StringCache[11702] ?? DecodeString(11702, 491519, 7);
        }

        public static string GetText11703()
        {
            return StringCache[11703] ?? DecodeString(11703, 491526, 27);
        }

        public static string GetText11704()
        {
            return StringCache[11704] ?? DecodeString(11704, 491553, 49);
        }

        public static string GetText11705()
        {
            return StringCache[11705] ?? DecodeString(11705, 491602, 48);
        }

        public static string GetText11706()
        {
            return StringCache[11706] ?? DecodeString(11706, 491650, 50);
        }

        public static string GetText11707()
        {
            return StringCache[11707] ?? DecodeString(11707, 491700, 12);
        }

        public static string GetText11708()
        {
            return StringCache[11708] ?? DecodeString(11708, 491712, 41);
        }

        public static string GetText11709()
        {
            return StringCache[11709] ?? DecodeString(11709, 491753, 48);
        }

        public static string GetText11710()
        {
            return StringCache[11710] ?? DecodeString(11710, 491801, 20);
        }

        public static string GetText11711()
        {
            return StringCache[11711] ?? DecodeString(11711, 491821, 47);
        }

        public static string GetText11712()
        {
            return StringCache[11712] ?? DecodeString(11712, 491868, 40);
        }

        public static string GetText11713()
        {
            return StringCache[11713] ?? DecodeString(11713, 491908, 23);
        }

        public static string GetText11714()
        {
            return StringCache[11714] ?? DecodeString(11714, 491931, 30);
        }

        public static string GetText11715()
        {
            return StringCache[11715] ?? DecodeString(11715, 491961, 30);
        }

        public static string GetText11716()
        {
            // 491991 + 65 = 492056, which GetText11717 uses as its second argument.
            return StringCache[11716] ?? DecodeString(11716, 491991, 65);
        }

        public static string GetText11717()
        {
            return StringCache[11717] ?? DecodeString(11717, 492056, 16);
        }

        public static string GetText11718()
        {
            return StringCache[11718] ?? DecodeString(11718, 492072, 44);
        }

        public static string GetText11719()
        {
            return StringCache[11719] ?? DecodeString(11719, 492116, 14);
        }

        public static string GetText11720()
        {
            return StringCache[11720] ?? DecodeString(11720, 492130, 32);
        }

        public static string GetText11721()
        {
            return StringCache[11721] ?? DecodeString(11721, 492162, 12);
        }

        public static string GetText11722()
        {
            return StringCache[11722] ?? DecodeString(11722, 492174, 18);
        }

        public static string GetText11723()
        {
            return StringCache[11723] ?? DecodeString(11723, 492192, 18);
        }

        public static string GetText11724()
        {
            return StringCache[11724] ?? DecodeString(11724, 492210, 27);
        }

        public static string GetText11725()
        {
            return StringCache[11725] ?? DecodeString(11725, 492237, 47);
        }

        public static string GetText11726()
        {
            return StringCache[11726] ?? DecodeString(11726, 492284, 7);
        }

        public static string GetText11727()
        {
            return StringCache[11727] ?? DecodeString(11727, 492291, 20);
        }

        public static string GetText11728()
        {
            return StringCache[11728] ?? DecodeString(11728, 492311, 13);
        }

        public static string GetText11729()
        {
            return StringCache[11729] ?? DecodeString(11729, 492324, 63);
        }

        public static string GetText11730()
        {
            return StringCache[11730] ?? DecodeString(11730, 492387, 46);
        }

        public static string GetText11731()
        {
            return StringCache[11731] ?? DecodeString(11731, 492433, 18);
        }

        public static string GetText11732()
        {
            return StringCache[11732] ?? DecodeString(11732, 492451, 21);
        }

        public static string GetText11733()
        {
            return StringCache[11733] ?? DecodeString(11733, 492472, 21);
        }

        public static string GetText11734()
        {
            return StringCache[11734] ?? DecodeString(11734, 492493, 10);
        }

        public static string GetText11735()
        {
            return StringCache[11735] ?? DecodeString(11735, 492503, 16);
        }

        public static string GetText11736()
        {
            return StringCache[11736] ?? DecodeString(11736, 492519, 18);
        }

        public static string GetText11737()
        {
            return StringCache[11737] ?? DecodeString(11737, 492537, 19);
        }

        public static string GetText11738()
        {
            return StringCache[11738] ?? DecodeString(11738, 492556, 20);
        }

        public static string GetText11739()
        {
            return StringCache[11739] ?? DecodeString(11739, 492576, 19);
        }

        public static string GetText11740()
        {
            return StringCache[11740] ?? DecodeString(11740, 492595, 80);
        }

        public static string GetText11741()
        {
            // 95 added to 492675 reaches 492770, the second argument of GetText11742.
            return StringCache[11741] ?? DecodeString(11741, 492675, 95);
        }

        public static string GetText11742()
        {
            return StringCache[11742] ?? DecodeString(11742, 492770, 12);
        }

        public static string GetText11743()
        {
            return StringCache[11743] ?? DecodeString(11743, 492782, 14);
        }

        public static string GetText11744()
        {
            return StringCache[11744] ?? DecodeString(11744, 492796, 26);
        }

        public static string GetText11745()
        {
            return StringCache[11745] ?? DecodeString(11745, 492822, 38);
        }

        public static string GetText11746()
        {
            // 96 is the largest third argument up to this point; 492860 + 96 = 492956 for
            // GetText11747.
            return StringCache[11746] ?? DecodeString(11746, 492860, 96);
        }

        public static string GetText11747()
        {
            return StringCache[11747] ?? DecodeString(11747, 492956, 95);
        }

        public static string GetText11748()
        {
            return StringCache[11748] ?? DecodeString(11748, 493051, 27);
        }

        public static string GetText11749()
        {
            return StringCache[11749] ?? DecodeString(11749, 493078, 38);
        }

        public static string GetText11750()
        {
            return StringCache[11750] ?? DecodeString(11750, 493116, 6);
        }

        public static string GetText11751()
        {
            return StringCache[11751] ?? DecodeString(11751, 493122, 18);
        }

        public static string GetText11752()
        {
            return StringCache[11752] ?? DecodeString(11752, 493140, 5);
        }

        public static string GetText11753()
        {
            return StringCache[11753] ?? DecodeString(11753, 493145, 16);
        }

        public static string GetText11754()
        {
            return StringCache[11754] ?? DecodeString(11754, 493161, 38);
        }

        public static string GetText11755()
        {
            // 3 is the smallest third argument in the file; 493199 + 3 = 493202 for GetText11756.
            return StringCache[11755] ?? DecodeString(11755, 493199, 3);
        }

        public static string GetText11756()
        {
            return StringCache[11756] ?? DecodeString(11756, 493202, 19);
        }

        public static string GetText11757()
        {
            return StringCache[11757] ?? DecodeString(11757, 493221, 10);
        }

        public static string GetText11758()
        {
            return StringCache[11758] ?? DecodeString(11758, 493231, 8);
        }

        public static string GetText11759()
        {
            return StringCache[11759] ?? DecodeString(11759, 493239, 20);
        }

        public static string GetText11760()
        {
            return StringCache[11760] ?? DecodeString(11760, 493259, 26);
        }

        public static string GetText11761()
        {
            return StringCache[11761] ?? DecodeString(11761, 493285, 18);
        }

        public static string GetText11762()
        {
            return StringCache[11762] ?? DecodeString(11762, 493303, 13);
        }

        public static string GetText11763()
        {
            return StringCache[11763] ?? DecodeString(11763, 493316, 21);
        }

        public static string GetText11764()
        {
            return StringCache[11764] ?? DecodeString(11764, 493337, 15);
        }

        public static string GetText11765()
        {
            return StringCache[11765] ?? DecodeString(11765, 493352, 23);
        }

        public static string GetText11766()
        {
            return StringCache[11766] ?? DecodeString(11766, 493375, 13);
        }

        public static string GetText11767()
        {
            return StringCache[11767] ?? DecodeString(11767, 493388, 9);
        }

        public static string GetText11768()
        {
            return StringCache[11768] ?? DecodeString(11768, 493397, 9);
        }

        public static string GetText11769()
        {
            return StringCache[11769] ?? DecodeString(11769, 493406, 11);
        }

        public static string GetText11770()
        {
            return StringCache[11770] ?? DecodeString(11770, 493417, 12);
        }

        public static string GetText11771()
        {
            return StringCache[11771] ?? DecodeString(11771, 493429, 5);
        }

        public static string GetText11772()
        {
            return StringCache[11772] ?? DecodeString(11772, 493434, 12);
        }

        public static string GetText11773()
        {
            return StringCache[11773] ?? DecodeString(11773, 493446, 11);
        }

        public static string GetText11774()
        {
            return StringCache[11774] ?? DecodeString(11774, 493457, 11);
        }

        public static string GetText11775()
        {
            return StringCache[11775] ?? DecodeString(11775, 493468, 12);
        }

        public static string GetText11776()
        {
            return StringCache[11776] ?? DecodeString(11776, 493480, 11);
        }

        public static string GetText11777()
        {
            return StringCache[11777] ?? DecodeString(11777, 493491, 12);
        }

        public static string GetText11778()
        {
            return StringCache[11778] ?? DecodeString(11778, 493503, 12);
        }

        public static string GetText11779()
        {
            return StringCache[11779] ?? DecodeString(11779, 493515, 13);
        }

        public static string GetText11780()
        {
            return StringCache[11780] ?? DecodeString(11780, 493528, 14);
        }

        public static string GetText11781()
        {
            // 73 follows a run of values from 11 to 14; 493542 + 73 = 493615 for GetText11782.
            return StringCache[11781] ?? DecodeString(11781, 493542, 73);
        }

        public static string GetText11782()
        {
            return StringCache[11782] ?? DecodeString(11782, 493615, 5);
        }

        public static string GetText11783()
        {
            return StringCache[11783] ?? DecodeString(11783, 493620, 13);
        }

        public static string GetText11784()
        {
            return StringCache[11784] ?? DecodeString(11784, 493633, 15);
        }

        public static string GetText11785()
        {
            return StringCache[11785] ?? DecodeString(11785, 493648, 17);
        }

        public static string GetText11786()
        {
            return StringCache[11786] ?? DecodeString(11786, 493665, 19);
        }

        public static string GetText11787()
        {
            // The third argument is 4 here and again in GetText11788: 493684 + 4 = 493688, then
            // 493688 + 4 = 493692.
            return StringCache[11787] ?? DecodeString(11787, 493684, 4);
        }

        public static string GetText11788()
        {
            return StringCache[11788] ?? DecodeString(11788, 493688, 4);
        }

        public static string GetText11789()
        {
            return StringCache[11789] ?? DecodeString(11789, 493692, 7);
        }

        public static string GetText11790()
        {
            return StringCache[11790] ?? DecodeString(11790, 493699, 13);
        }

        public static string GetText11791()
        {
            return StringCache[11791] ?? DecodeString(11791, 493712, 16);
        }

        public static string GetText11792()
        {
            return StringCache[11792] ?? DecodeString(11792, 493728, 20);
        }

        public static string GetText11793()
        {
            return StringCache[11793] ?? DecodeString(11793, 493748, 15);
        }

        public static string GetText11794()
        {
            return StringCache[11794] ?? DecodeString(11794, 493763, 19);
        }

        public static string GetText11795()
        {
            return StringCache[11795] ?? DecodeString(11795, 493782, 7);
        }

        public static string GetText11796()
        {
            return StringCache[11796] ?? DecodeString(11796, 493789, 57);
        }

        public static string GetText11797()
        {
            return StringCache[11797] ?? DecodeString(11797, 493846, 62);
        }

        public static string GetText11798()
        {
            return StringCache[11798] ?? DecodeString(11798, 493908, 6);
        }

        public static string GetText11799()
        {
            return StringCache[11799] ?? DecodeString(11799, 493914, 48);
        }

        public static string GetText11800()
        {
            return StringCache[11800] ?? DecodeString(11800, 493962, 21);
        }

        public static string GetText11801()
        {
            return StringCache[11801] ?? DecodeString(11801, 493983, 4);
        }

        public static string GetText11802()
        {
            return StringCache[11802] ?? DecodeString(11802, 493987, 41);
        }

        public static string GetText11803()
        {
            return StringCache[11803] ?? DecodeString(11803, 494028, 36);
        }

        public static string GetText11804()
        {
            return StringCache[11804] ?? DecodeString(11804, 494064, 12);
        }

        public static string GetText11805()
        {
            return StringCache[11805] ?? DecodeString(11805, 494076, 15);
        }

        public static string GetText11806()
        {
            return StringCache[11806] ?? DecodeString(11806, 494091, 31);
        }

        public static string GetText11807()
        {
            return StringCache[11807] ?? DecodeString(11807, 494122, 8);
        }

        public static string GetText11808()
        {
            return StringCache[11808] ?? DecodeString(11808, 494130, 8);
        }

        public static string GetText11809()
        {
            // 494138 + 83 = 494221, the second argument of GetText11810.
            return StringCache[11809] ?? DecodeString(11809, 494138, 83);
        }

        public static string GetText11810()
        {
            return StringCache[11810] ?? DecodeString(11810, 494221, 10);
        }

        public static string GetText11811()
        {
            return StringCache[11811] ?? DecodeString(11811, 494231, 36);
        }

        public static string GetText11812()
        {
            return StringCache[11812] ?? DecodeString(11812, 494267, 9);
        }

        public static string GetText11813()
        {
            return StringCache[11813] ?? DecodeString(11813, 494276, 11);
        }

        public static string GetText11814()
        {
            return StringCache[11814] ?? DecodeString(11814, 494287, 13);
        }

        public static string GetText11815()
        {
            return StringCache[11815] ?? DecodeString(11815, 494300, 8);
        }

        public static string GetText11816()
        {
            return StringCache[11816] ?? DecodeString(11816, 494308, 23);
        }

        public static string GetText11817()
        {
            return StringCache[11817] ?? DecodeString(11817, 494331, 36);
        }

        public static string GetText11818()
        {
            return StringCache[11818] ?? DecodeString(11818, 494367, 17);
        }

        public static string GetText11819()
        {
            // 107 is the largest third argument in the file; 494384 + 107 = 494491, which
            // GetText11820 uses.
            return StringCache[11819] ?? DecodeString(11819, 494384, 107);
        }

        public static string GetText11820()
        {
            return StringCache[11820] ?? DecodeString(11820, 494491, 61);
        }

        public static string GetText11821()
        {
            return StringCache[11821] ?? DecodeString(11821, 494552, 33);
        }

        public static string GetText11822()
        {
            return StringCache[11822] ?? DecodeString(11822, 494585, 13);
        }

        public static string GetText11823()
        {
            return StringCache[11823] ?? DecodeString(11823, 494598, 30);
        }

        public static string GetText11824()
        {
            return StringCache[11824] ?? DecodeString(11824, 494628, 31);
        }

        public static string GetText11825()
        {
            return StringCache[11825] ?? DecodeString(11825, 494659, 5);
        }

        public static string GetText11826()
        {
            // The last accessor of the run; its pair 494664 and 6 closes the chain at 494670.
            return StringCache[11826] ?? DecodeString(11826, 494664, 6);
        }
    }
}
namespace App.Drawing { internal static class GoogleCredentials {
    /// <summary>
    /// A const string is copied into every call site at compile time, so callers see a new value
    /// only once they are recompiled.
    /// </summary>
    public const string GoogleId = "";
    /// <summary>
    /// Follows the same compile-time copying rule as GoogleId; nothing in the code ties the two
    /// constants to each other.
    /// </summary>
    public const string GoogleSecret = "";
} }
namespace Dashboard { internal enum TaskState { Bloquee, Attente, EnCours, Faite, Souci } }
namespace App.Planning { internal enum ShareScope { Ici, AutreBureau, Fenetre, Range } }
namespace Domain {
    /// <summary>
    /// Autre is 0, so an unassigned ChangeKind field reads as Autre; Mod is 1.
    /// </summary>
    internal enum ChangeKind
    {
        Autre,
        Mod,
    }

    /// <summary>
    /// Members are numbered 0 to 4 in declaration order. Inserting a member in the middle changes
    /// the numeric value of every later one.
    /// </summary>
    internal enum ReviewStep
    {
        /// <summary>
        /// Notation is 0, so default(ReviewStep) is Notation, not Dormant.
        /// </summary>
        Notation,
        Correction,
        Fini,
        Analyse,
        /// <summary>
        /// Relational comparisons follow these numbers, not the meaning of the names: Analyse (3)
        /// compares greater than Fini (2).
        /// </summary>
        Dormant,
    }

    internal enum ItemStatus
    {
        /// <summary>
        /// Nouveau is 0 and is what a new ItemStatus field holds before any assignment.
        /// </summary>
        Nouveau,
        /// <summary>
        /// ATraiter is 1 and EnCours is 2; ItemStatus.EnCours and TaskState.EnCours share the value
        /// 2 but are distinct types.
        /// </summary>
        ATraiter,
        EnCours,
        Corrige,
        /// <summary>
        /// Ecarte is 4, the highest ItemStatus value.
        /// </summary>
        Ecarte,
    }

    internal enum DrawerCommand
    {
        /// <summary>
        /// Aucun is 0, the default for any DrawerCommand field or array element.
        /// </summary>
        Aucun,
        VersLaDroite,
        VersLaGauche,
        Ouvrir,
        Monter,
        Descendre,
        Remonter,
        Fermer,
        TiroirOuvre,
        TiroirFerme,
        /// <summary>
        /// Fondu is 10, the last of eleven members. Casting an int outside 0 to 10 still gives a
        /// DrawerCommand, but one that matches none of these names, and ToString then returns the
        /// digits.
        /// </summary>
        Fondu,
    }
}
namespace ClaudeRunner {
    internal enum DrawingTool
    {
        /// <summary>
        /// Pinceau is 0 and therefore the default DrawingTool.
        /// </summary>
        Pinceau,
        Surligneur,
        Gomme,
        Ligne,
        Fleche,
        Rectangle,
        Ellipse,
        Texte,
        Remplir,
        Pipette,
        /// <summary>
        /// Selection is 10; DrawingTool has eleven members numbered 0 to 10 in declaration order.
        /// </summary>
        Selection,
    }

    internal enum ConnectionState
    {
        /// <summary>
        /// NonConnecte is 0, so a ConnectionState field reads as NonConnecte until assigned.
        /// </summary>
        NonConnecte,
        Connecte,
        JetonExpire,
        Erreur,
        /// <summary>
        /// Bientot is 4 because it is declared after Erreur (3); moving it would change both stored
        /// and compared values.
        /// </summary>
        Bientot,
    }

    internal enum Holiday
    {
        /// <summary>
        /// Noel is 0 and is the default Holiday; ToString on a Holiday returns the member name,
        /// such as "Paques" for 1.
        /// </summary>
        Noel,
        Paques,
        Valentin,
        Halloween,
        NouvelAn,
        Poisson,
    }

    /// <summary>
    /// Reseau is 0, so a default ErrorKind reads as Reseau. Autre is numbered 5.
    /// </summary>
    internal enum ErrorKind
    {
        Reseau,
        Compte,
        Refus,
        Introuvable,
        Quota,
        Autre,
        /// <summary>
        /// Delai is 6, numbered after Autre.
        /// </summary>
        Delai,
        /// <summary>
        /// AperçuIndisponible is 7; the ç is a valid identifier character, and Enum.Parse only
        /// matches the name with that exact spelling, case-sensitively by default.
        /// </summary>
        AperçuIndisponible,
    }

    /// <summary>
    /// All ten methods are asynchronous and take a CancellationToken as their last parameter; the
    /// two properties are get-only.
    /// </summary>
    internal interface IAccountService
    {
        /// <summary>
        /// Get-only, so code that holds only the interface can read Compte but not replace it.
        /// </summary>
        ProviderAccount Compte { get; }

        /// <summary>
        /// A string id, read-only through this interface like Compte.
        /// </summary>
        string RacineId { get; }

        /// <summary>
        /// Returns a List of FileEntry for one id, where GetFolder returns a single FileEntry.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<FileEntry>> GetItem(string id, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Terms arrive as an IReadOnlyList, so an array or a List can be passed as is; limit is an
        /// int and recursive a bool, and implementers decide how each bounds the search.
        /// </summary>
        System.Threading.Tasks.Task<System.Collections.Generic.List<FileEntry>> SearchItems(System.Collections.Generic.IReadOnlyList<string> terms, bool recursive, int limit, System.Threading.CancellationToken cancellationToken);

        System.Threading.Tasks.Task<FileEntry> GetFolder(string id, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Takes the whole FileEntry rather than its id and returns an ExportedFile, not a
        /// FileEntry.
        /// </summary>
        System.Threading.Tasks.Task<ExportedFile> ExportItem(FileEntry entry, string format, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Places new content by parent id and name; compare UploadFileContent, which takes the
        /// item's own id and no name.
        /// </summary>
        System.Threading.Tasks.Task<FileEntry> UploadFile(string parentId, string name, byte[] content, string mimeType, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Like UploadFile, it takes a parent id and a name, but no content or MIME type.
        /// </summary>
        System.Threading.Tasks.Task<FileEntry> CreateFolder(string parentId, string name, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Addresses an existing item by id, so no name or parent is passed, only the new bytes and
        /// MIME type.
        /// </summary>
        System.Threading.Tasks.Task<FileEntry> UploadFileContent(string id, byte[] content, string mimeType, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task<FileEntry> RenameItem(string id, string newName, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// RenameItem and MoveItem each take one id plus a single new value and return the
        /// resulting FileEntry.
        /// </summary>
        System.Threading.Tasks.Task<FileEntry> MoveItem(string id, string newParentId, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Returns a plain Task with no FileEntry, so completion is the only result a caller gets
        /// back.
        /// </summary>
        System.Threading.Tasks.Task DeleteItem(string id, System.Threading.CancellationToken cancellationToken);
    }
}
namespace IdeaBoard2 {
    internal enum AiProvider
    {
        /// <summary>
        /// Claude is 0, the default AiProvider.
        /// </summary>
        Claude,
        ChatGpt,
        Gemini,
        Glm,
        Kimi,
        /// <summary>
        /// Perso is 5, the last of six members.
        /// </summary>
        Perso,
    }

    internal interface ITextSource
    {
        /// <summary>
        /// The only member is a get-only string, so any type exposing TexteALire this way can
        /// implement the interface.
        /// </summary>
        string TexteALire { get; }
    }
}
namespace AiSelection {
    internal enum FileStatus
    {
        /// <summary>
        /// AJour is 0, so an unset FileStatus reads as AJour, not Inconnu (2).
        /// </summary>
        AJour,
        Ancien,
        Inconnu,
    }

    internal enum AnalysisStage
    {
        /// <summary>
        /// Six stages numbered 0 to 5 in declaration order, so Reponse (5) compares greater than
        /// every other stage.
        /// </summary>
        Fichiers,
        Historique,
        Analyse,
        Approfondie,
        Internet,
        Reponse,
    }

    internal enum JobState
    {
        /// <summary>
        /// EnAttente is 0 and is therefore the default JobState.
        /// </summary>
        EnAttente,
        /// <summary>
        /// JobState.EnCours is 1, while TaskState.EnCours and ItemStatus.EnCours are both 2;
        /// casting between these enums by number does not keep the name.
        /// </summary>
        EnCours,
        Terminee,
        AucunChangement,
        Echec,
        AttenteReset,
        Arretee,
        Appliquee,
        /// <summary>
        /// AValider is 8, the last of nine members numbered 0 to 8.
        /// </summary>
        AValider,
    }
}
