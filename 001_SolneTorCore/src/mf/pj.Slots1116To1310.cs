/*
 * Returns one string for each of the 195 slots from 1116 through 1310 of the shared pj.baz table.
 * Each accessor reads its own slot and hands back the stored value when it is non-null. When the
 * slot is null it calls bba with that same slot index and a fixed pair of numbers. Across the
 * whole run, each call's second number equals the previous call's second number plus its third:
 * 26878 + 22 gives 26900, and the last call ends at 31482 + 11 = 31493. The numbers therefore line
 * up as back-to-back ranges with no gap or overlap.
 */
namespace mf
{
	internal partial class pj
	{
		/// <summary>
		/// Reads slot 1116 and returns it when non-null, skipping bba entirely. An empty string is
		/// non-null, so it is returned as is. pj.baz must hold at least 1311 entries for the
		/// highest slot here, or the read throws IndexOutOfRangeException before bba is reached. If
		/// pj.baz itself is null, the read throws NullReferenceException.
		/// </summary>
		public static string kM()
		{
			// The first argument must match the index read on the left of ??. If one changes
			// without the other, the slot checked and the slot passed to bba point at different
			// entries.
			return pj.baz[1116] ?? bba(1116, 26878, 22);
		}

		/// <summary>
		/// Starts at 26900, which is exactly 26878 + 22 from the call above. This shows the
		/// chaining rule that every later accessor follows: each range begins where the previous
		/// one ended.
		/// </summary>
		public static string km()
		{
			return pj.baz[1117] ?? bba(1117, 26900, 7);
		}

		public static string kN()
		{
			return pj.baz[1118] ?? bba(1118, 26907, 12);
		}

		public static string kn()
		{
			return pj.baz[1119] ?? bba(1119, 26919, 13);
		}

		public static string kO()
		{
			return pj.baz[1120] ?? bba(1120, 26932, 19);
		}

		public static string ko()
		{
			return pj.baz[1121] ?? bba(1121, 26951, 21);
		}

		public static string kP()
		{
			return pj.baz[1122] ?? bba(1122, 26972, 39);
		}

		public static string kp()
		{
			return pj.baz[1123] ?? bba(1123, 27011, 20);
		}

		public static string kQ()
		{
			// Fifty is one of the longer ranges, covering 27031 to 27080. The next start of 27081
			// confirms the third argument is counted in the same units as the second.
			return pj.baz[1124] ?? bba(1124, 27031, 50);
		}

		public static string kq()
		{
			return pj.baz[1125] ?? bba(1125, 27081, 16);
		}

		public static string kR()
		{
			return pj.baz[1126] ?? bba(1126, 27097, 19);
		}

		public static string kr()
		{
			return pj.baz[1127] ?? bba(1127, 27116, 15);
		}

		public static string kS()
		{
			return pj.baz[1128] ?? bba(1128, 27131, 28);
		}

		public static string ks()
		{
			return pj.baz[1129] ?? bba(1129, 27159, 48);
		}

		public static string kT()
		{
			return pj.baz[1130] ?? bba(1130, 27207, 21);
		}

		public static string kt()
		{
			return pj.baz[1131] ?? bba(1131, 27228, 51);
		}

		public static string kU()
		{
			return pj.baz[1132] ?? bba(1132, 27279, 24);
		}

		public static string ku()
		{
			return pj.baz[1133] ?? bba(1133, 27303, 15);
		}

		public static string kV()
		{
			return pj.baz[1134] ?? bba(1134, 27318, 23);
		}

		public static string kv()
		{
			return pj.baz[1135] ?? bba(1135, 27341, 19);
		}

		/// <summary>
		/// The range 27360 + 41 ends at 27401, which is where the next accessor starts. Changing
		/// either number here without shifting every later start would make ranges overlap or leave
		/// a gap.
		/// </summary>
		public static string kW()
		{
			return pj.baz[1136] ?? bba(1136, 27360, 41);
		}

		public static string kw()
		{
			return pj.baz[1137] ?? bba(1137, 27401, 35);
		}

		public static string kX()
		{
			return pj.baz[1138] ?? bba(1138, 27436, 24);
		}

		public static string kx()
		{
			return pj.baz[1139] ?? bba(1139, 27460, 13);
		}

		public static string kY()
		{
			return pj.baz[1140] ?? bba(1140, 27473, 13);
		}

		public static string ky()
		{
			return pj.baz[1141] ?? bba(1141, 27486, 23);
		}

		public static string kZ()
		{
			return pj.baz[1142] ?? bba(1142, 27509, 41);
		}

		public static string kz()
		{
			return pj.baz[1143] ?? bba(1143, 27550, 35);
		}

		public static string LA()
		{
			return pj.baz[1144] ?? bba(1144, 27585, 20);
		}

		public static string La()
		{
			return pj.baz[1145] ?? bba(1145, 27605, 15);
		}

		public static string LB()
		{
			return pj.baz[1146] ?? bba(1146, 27620, 20);
		}

		public static string Lb()
		{
			return pj.baz[1147] ?? bba(1147, 27640, 19);
		}

		public static string LC()
		{
			return pj.baz[1148] ?? bba(1148, 27659, 37);
		}

		public static string Lc()
		{
			return pj.baz[1149] ?? bba(1149, 27696, 30);
		}

		public static string LD()
		{
			return pj.baz[1150] ?? bba(1150, 27726, 46);
		}

		public static string Ld()
		{
			return pj.baz[1151] ?? bba(1151, 27772, 18);
		}

		public static string LE()
		{
			return pj.baz[1152] ?? bba(1152, 27790, 11);
		}

		public static string Le()
		{
			return pj.baz[1153] ?? bba(1153, 27801, 10);
		}

		public static string LF()
		{
			return pj.baz[1154] ?? bba(1154, 27811, 5);
		}

		public static string Lf()
		{
			return pj.baz[1155] ?? bba(1155, 27816, 29);
		}

		public static string LG()
		{
			return pj.baz[1156] ?? bba(1156, 27845, 12);
		}

		public static string Lg()
		{
			return pj.baz[1157] ?? bba(1157, 27857, 51);
		}

		public static string LH()
		{
			return pj.baz[1158] ?? bba(1158, 27908, 3);
		}

		public static string Lh()
		{
			return pj.baz[1159] ?? bba(1159, 27911, 26);
		}

		/// <summary>
		/// The largest range in the first half covers 156 units starting at 27937. The next
		/// accessor starts at 28093, because 27937 + 156 = 28093.
		/// </summary>
		public static string LI()
		{
			return pj.baz[1160] ?? bba(1160, 27937, 156);
		}

		/// <summary>
		/// A three-unit range from 28093 to 28095 follows directly after the long one.
		/// </summary>
		public static string Li()
		{
			return pj.baz[1161] ?? bba(1161, 28093, 3);
		}

		public static string LJ()
		{
			return pj.baz[1162] ?? bba(1162, 28096, 12);
		}

		public static string Lj()
		{
			return pj.baz[1163] ?? bba(1163, 28108, 14);
		}

		public static string LK()
		{
			return pj.baz[1164] ?? bba(1164, 28122, 32);
		}

		public static string Lk()
		{
			return pj.baz[1165] ?? bba(1165, 28154, 43);
		}

		public static string LL()
		{
			return pj.baz[1166] ?? bba(1166, 28197, 17);
		}

		public static string Ll()
		{
			return pj.baz[1167] ?? bba(1167, 28214, 10);
		}

		public static string LM()
		{
			return pj.baz[1168] ?? bba(1168, 28224, 16);
		}

		public static string Lm()
		{
			return pj.baz[1169] ?? bba(1169, 28240, 15);
		}

		public static string LN()
		{
			return pj.baz[1170] ?? bba(1170, 28255, 20);
		}

		public static string Ln()
		{
			return pj.baz[1171] ?? bba(1171, 28275, 17);
		}

		public static string LO()
		{
			return pj.baz[1172] ?? bba(1172, 28292, 12);
		}

		public static string Lo()
		{
			return pj.baz[1173] ?? bba(1173, 28304, 15);
		}

		public static string LP()
		{
			return pj.baz[1174] ?? bba(1174, 28319, 36);
		}

		public static string Lp()
		{
			return pj.baz[1175] ?? bba(1175, 28355, 12);
		}

		public static string LQ()
		{
			return pj.baz[1176] ?? bba(1176, 28367, 10);
		}

		public static string Lq()
		{
			return pj.baz[1177] ?? bba(1177, 28377, 10);
		}

		public static string LR()
		{
			return pj.baz[1178] ?? bba(1178, 28387, 14);
		}

		public static string Lr()
		{
			return pj.baz[1179] ?? bba(1179, 28401, 15);
		}

		public static string LS()
		{
			return pj.baz[1180] ?? bba(1180, 28416, 7);
		}

		public static string Ls()
		{
			return pj.baz[1181] ?? bba(1181, 28423, 15);
		}

		public static string LT()
		{
			return pj.baz[1182] ?? bba(1182, 28438, 6);
		}

		public static string Lt()
		{
			return pj.baz[1183] ?? bba(1183, 28444, 17);
		}

		public static string LU()
		{
			return pj.baz[1184] ?? bba(1184, 28461, 25);
		}

		public static string Lu()
		{
			// Three large ranges sit side by side here: 28486 + 59 = 28545, 28545 + 91 = 28636,
			// and 28636 + 89 = 28725. Each start still equals the previous start plus the previous
			// length.
			return pj.baz[1185] ?? bba(1185, 28486, 59);
		}

		public static string LV()
		{
			return pj.baz[1186] ?? bba(1186, 28545, 91);
		}

		public static string Lv()
		{
			return pj.baz[1187] ?? bba(1187, 28636, 89);
		}

		public static string LW()
		{
			return pj.baz[1188] ?? bba(1188, 28725, 65);
		}

		public static string Lw()
		{
			return pj.baz[1189] ?? bba(1189, 28790, 14);
		}

		public static string LX()
		{
			return pj.baz[1190] ?? bba(1190, 28804, 12);
		}

		public static string Lx()
		{
			return pj.baz[1191] ?? bba(1191, 28816, 15);
		}

		public static string LY()
		{
			return pj.baz[1192] ?? bba(1192, 28831, 15);
		}

		public static string Ly()
		{
			return pj.baz[1193] ?? bba(1193, 28846, 6);
		}

		public static string LZ()
		{
			return pj.baz[1194] ?? bba(1194, 28852, 33);
		}

		public static string Lz()
		{
			return pj.baz[1195] ?? bba(1195, 28885, 25);
		}

		public static string lA()
		{
			return pj.baz[1196] ?? bba(1196, 28910, 11);
		}

		public static string la()
		{
			return pj.baz[1197] ?? bba(1197, 28921, 32);
		}

		public static string lB()
		{
			return pj.baz[1198] ?? bba(1198, 28953, 20);
		}

		public static string lb()
		{
			return pj.baz[1199] ?? bba(1199, 28973, 18);
		}

		public static string lC()
		{
			return pj.baz[1200] ?? bba(1200, 28991, 25);
		}

		public static string lc()
		{
			return pj.baz[1201] ?? bba(1201, 29016, 15);
		}

		public static string lD()
		{
			return pj.baz[1202] ?? bba(1202, 29031, 6);
		}

		public static string ld()
		{
			return pj.baz[1203] ?? bba(1203, 29037, 15);
		}

		public static string lE()
		{
			return pj.baz[1204] ?? bba(1204, 29052, 3);
		}

		public static string le()
		{
			return pj.baz[1205] ?? bba(1205, 29055, 5);
		}

		public static string lF()
		{
			return pj.baz[1206] ?? bba(1206, 29060, 16);
		}

		public static string lf()
		{
			return pj.baz[1207] ?? bba(1207, 29076, 30);
		}

		/// <summary>
		/// 29106 + 37 = 29143, which is the start used by the next accessor.
		/// </summary>
		public static string lG()
		{
			return pj.baz[1208] ?? bba(1208, 29106, 37);
		}

		/// <summary>
		/// A range of length 1 is the smallest value this file uses. It still moves the next start
		/// forward by one, from 29143 to 29144.
		/// </summary>
		public static string lg()
		{
			return pj.baz[1209] ?? bba(1209, 29143, 1);
		}

		public static string lH()
		{
			return pj.baz[1210] ?? bba(1210, 29144, 5);
		}

		public static string lh()
		{
			return pj.baz[1211] ?? bba(1211, 29149, 18);
		}

		public static string lI()
		{
			return pj.baz[1212] ?? bba(1212, 29167, 59);
		}

		public static string li()
		{
			return pj.baz[1213] ?? bba(1213, 29226, 21);
		}

		public static string lJ()
		{
			return pj.baz[1214] ?? bba(1214, 29247, 13);
		}

		public static string lj()
		{
			return pj.baz[1215] ?? bba(1215, 29260, 18);
		}

		public static string lK()
		{
			return pj.baz[1216] ?? bba(1216, 29278, 22);
		}

		public static string lk()
		{
			return pj.baz[1217] ?? bba(1217, 29300, 4);
		}

		public static string lL()
		{
			return pj.baz[1218] ?? bba(1218, 29304, 7);
		}

		public static string ll()
		{
			return pj.baz[1219] ?? bba(1219, 29311, 14);
		}

		public static string lM()
		{
			return pj.baz[1220] ?? bba(1220, 29325, 10);
		}

		public static string lm()
		{
			return pj.baz[1221] ?? bba(1221, 29335, 9);
		}

		public static string lN()
		{
			return pj.baz[1222] ?? bba(1222, 29344, 12);
		}

		public static string ln()
		{
			return pj.baz[1223] ?? bba(1223, 29356, 24);
		}

		public static string lO()
		{
			return pj.baz[1224] ?? bba(1224, 29380, 11);
		}

		public static string lo()
		{
			return pj.baz[1225] ?? bba(1225, 29391, 11);
		}

		public static string lP()
		{
			return pj.baz[1226] ?? bba(1226, 29402, 10);
		}

		public static string lp()
		{
			return pj.baz[1227] ?? bba(1227, 29412, 36);
		}

		public static string lQ()
		{
			// Eighty-four units begin at 29448, so the following accessor starts at 29532.
			return pj.baz[1228] ?? bba(1228, 29448, 84);
		}

		public static string lq()
		{
			return pj.baz[1229] ?? bba(1229, 29532, 5);
		}

		public static string lR()
		{
			return pj.baz[1230] ?? bba(1230, 29537, 10);
		}

		public static string lr()
		{
			return pj.baz[1231] ?? bba(1231, 29547, 21);
		}

		public static string lS()
		{
			return pj.baz[1232] ?? bba(1232, 29568, 6);
		}

		public static string ls()
		{
			return pj.baz[1233] ?? bba(1233, 29574, 30);
		}

		public static string lT()
		{
			return pj.baz[1234] ?? bba(1234, 29604, 25);
		}

		public static string lt()
		{
			return pj.baz[1235] ?? bba(1235, 29629, 60);
		}

		public static string lU()
		{
			return pj.baz[1236] ?? bba(1236, 29689, 13);
		}

		/// <summary>
		/// A range of length 2 runs from 29702 to 29703. The accessor after it starts at 29704.
		/// </summary>
		public static string lu()
		{
			return pj.baz[1237] ?? bba(1237, 29702, 2);
		}

		public static string lV()
		{
			return pj.baz[1238] ?? bba(1238, 29704, 17);
		}

		/// <summary>
		/// Another cluster of long ranges runs from here: 29721 + 83 = 29804, 29804 + 89 = 29893,
		/// and 29893 + 94 = 29987.
		/// </summary>
		public static string lv()
		{
			return pj.baz[1239] ?? bba(1239, 29721, 83);
		}

		public static string lW()
		{
			return pj.baz[1240] ?? bba(1240, 29804, 89);
		}

		public static string lw()
		{
			return pj.baz[1241] ?? bba(1241, 29893, 94);
		}

		public static string lX()
		{
			return pj.baz[1242] ?? bba(1242, 29987, 4);
		}

		public static string lx()
		{
			return pj.baz[1243] ?? bba(1243, 29991, 6);
		}

		public static string lY()
		{
			return pj.baz[1244] ?? bba(1244, 29997, 6);
		}

		public static string ly()
		{
			return pj.baz[1245] ?? bba(1245, 30003, 6);
		}

		/// <summary>
		/// At 182 units this is the longest range in the file. It starts at 30009, and 30009 + 182
		/// = 30191 gives the start of slot 1247's range.
		/// </summary>
		public static string lZ()
		{
			return pj.baz[1246] ?? bba(1246, 30009, 182);
		}

		/// <summary>
		/// Three accessors in a row use length 8, at 30191, 30199 and 30207. Their starts step by
		/// exactly 8 each time.
		/// </summary>
		public static string lz()
		{
			return pj.baz[1247] ?? bba(1247, 30191, 8);
		}

		public static string MA()
		{
			return pj.baz[1248] ?? bba(1248, 30199, 8);
		}

		public static string Ma()
		{
			return pj.baz[1249] ?? bba(1249, 30207, 8);
		}

		public static string MB()
		{
			return pj.baz[1250] ?? bba(1250, 30215, 22);
		}

		public static string Mb()
		{
			return pj.baz[1251] ?? bba(1251, 30237, 7);
		}

		public static string MC()
		{
			return pj.baz[1252] ?? bba(1252, 30244, 20);
		}

		public static string Mc()
		{
			return pj.baz[1253] ?? bba(1253, 30264, 21);
		}

		public static string MD()
		{
			return pj.baz[1254] ?? bba(1254, 30285, 45);
		}

		public static string Md()
		{
			return pj.baz[1255] ?? bba(1255, 30330, 38);
		}

		public static string ME()
		{
			return pj.baz[1256] ?? bba(1256, 30368, 3);
		}

		public static string Me()
		{
			return pj.baz[1257] ?? bba(1257, 30371, 26);
		}

		public static string MF()
		{
			return pj.baz[1258] ?? bba(1258, 30397, 44);
		}

		/// <summary>
		/// A two-unit range at 30441 leads into slot 1260 at 30443.
		/// </summary>
		public static string Mf()
		{
			return pj.baz[1259] ?? bba(1259, 30441, 2);
		}

		public static string MG()
		{
			return pj.baz[1260] ?? bba(1260, 30443, 7);
		}

		public static string Mg()
		{
			return pj.baz[1261] ?? bba(1261, 30450, 5);
		}

		public static string MH()
		{
			return pj.baz[1262] ?? bba(1262, 30455, 24);
		}

		public static string Mh()
		{
			return pj.baz[1263] ?? bba(1263, 30479, 55);
		}

		public static string MI()
		{
			return pj.baz[1264] ?? bba(1264, 30534, 23);
		}

		public static string Mi()
		{
			return pj.baz[1265] ?? bba(1265, 30557, 33);
		}

		public static string MJ()
		{
			return pj.baz[1266] ?? bba(1266, 30590, 45);
		}

		public static string Mj()
		{
			return pj.baz[1267] ?? bba(1267, 30635, 38);
		}

		public static string MK()
		{
			return pj.baz[1268] ?? bba(1268, 30673, 11);
		}

		public static string Mk()
		{
			return pj.baz[1269] ?? bba(1269, 30684, 17);
		}

		public static string ML()
		{
			return pj.baz[1270] ?? bba(1270, 30701, 35);
		}

		public static string Ml()
		{
			return pj.baz[1271] ?? bba(1271, 30736, 55);
		}

		/// <summary>
		/// 30791 + 18 = 30809, which the next accessor uses as its start.
		/// </summary>
		public static string MM()
		{
			return pj.baz[1272] ?? bba(1272, 30791, 18);
		}

		public static string Mm()
		{
			return pj.baz[1273] ?? bba(1273, 30809, 52);
		}

		public static string MN()
		{
			return pj.baz[1274] ?? bba(1274, 30861, 12);
		}

		public static string Mn()
		{
			return pj.baz[1275] ?? bba(1275, 30873, 13);
		}

		public static string MO()
		{
			return pj.baz[1276] ?? bba(1276, 30886, 16);
		}

		public static string Mo()
		{
			return pj.baz[1277] ?? bba(1277, 30902, 12);
		}

		public static string MP()
		{
			return pj.baz[1278] ?? bba(1278, 30914, 13);
		}

		public static string Mp()
		{
			return pj.baz[1279] ?? bba(1279, 30927, 8);
		}

		public static string MQ()
		{
			return pj.baz[1280] ?? bba(1280, 30935, 13);
		}

		public static string Mq()
		{
			return pj.baz[1281] ?? bba(1281, 30948, 9);
		}

		public static string MR()
		{
			return pj.baz[1282] ?? bba(1282, 30957, 11);
		}

		public static string Mr()
		{
			return pj.baz[1283] ?? bba(1283, 30968, 14);
		}

		public static string MS()
		{
			return pj.baz[1284] ?? bba(1284, 30982, 15);
		}

		public static string Ms()
		{
			return pj.baz[1285] ?? bba(1285, 30997, 8);
		}

		public static string MT()
		{
			return pj.baz[1286] ?? bba(1286, 31005, 17);
		}

		public static string Mt()
		{
			return pj.baz[1287] ?? bba(1287, 31022, 7);
		}

		public static string MU()
		{
			return pj.baz[1288] ?? bba(1288, 31029, 13);
		}

		public static string Mu()
		{
			return pj.baz[1289] ?? bba(1289, 31042, 9);
		}

		public static string MV()
		{
			return pj.baz[1290] ?? bba(1290, 31051, 13);
		}

		public static string Mv()
		{
			return pj.baz[1291] ?? bba(1291, 31064, 9);
		}

		public static string MW()
		{
			return pj.baz[1292] ?? bba(1292, 31073, 8);
		}

		public static string Mw()
		{
			return pj.baz[1293] ?? bba(1293, 31081, 10);
		}

		public static string MX()
		{
			return pj.baz[1294] ?? bba(1294, 31091, 8);
		}

		public static string Mx()
		{
			return pj.baz[1295] ?? bba(1295, 31099, 9);
		}

		public static string MY()
		{
			return pj.baz[1296] ?? bba(1296, 31108, 11);
		}

		public static string My()
		{
			return pj.baz[1297] ?? bba(1297, 31119, 9);
		}

		public static string MZ()
		{
			return pj.baz[1298] ?? bba(1298, 31128, 11);
		}

		/// <summary>
		/// This is the second length-1 range in the file, at 31139. Slot 1300 then starts at 31140.
		/// </summary>
		public static string Mz()
		{
			return pj.baz[1299] ?? bba(1299, 31139, 1);
		}

		public static string mA()
		{
			return pj.baz[1300] ?? bba(1300, 31140, 15);
		}

		public static string ma()
		{
			return pj.baz[1301] ?? bba(1301, 31155, 20);
		}

		public static string mB()
		{
			return pj.baz[1302] ?? bba(1302, 31175, 19);
		}

		public static string mb()
		{
			return pj.baz[1303] ?? bba(1303, 31194, 17);
		}

		public static string mC()
		{
			return pj.baz[1304] ?? bba(1304, 31211, 17);
		}

		public static string mc()
		{
			return pj.baz[1305] ?? bba(1305, 31228, 13);
		}

		/// <summary>
		/// Two long ranges sit next to each other: 31241 + 111 = 31352, and 31352 + 113 = 31465.
		/// </summary>
		public static string mD()
		{
			return pj.baz[1306] ?? bba(1306, 31241, 111);
		}

		public static string md()
		{
			return pj.baz[1307] ?? bba(1307, 31352, 113);
		}

		public static string mE()
		{
			return pj.baz[1308] ?? bba(1308, 31465, 9);
		}

		public static string me()
		{
			return pj.baz[1309] ?? bba(1309, 31474, 8);
		}

		/// <summary>
		/// Slot 1310 is the highest index read here, which is why pj.baz needs more than 1310
		/// entries. Its range 31482 + 11 ends at 31493, the end of the run of ranges covered by
		/// these accessors.
		/// </summary>
		public static string mF()
		{
			return pj.baz[1310] ?? bba(1310, 31482, 11);
		}
	}
}
