namespace mf
{
    internal partial class pj
    {
        /// <summary>
        /// Each accessor returns the baz slot for its own index when that slot is non-null, and
        /// only otherwise calls bba with the same index, a start offset and a length. The index
        /// passed to bba must match the slot that is read. If they differ, the null check looks at
        /// one slot while bba is asked about another. Here df reads slot 375, passes 375 and asks
        /// for offset 8020 with length 20.
        /// </summary>
        public static string df() { return baz[375] ?? bba(375, 8020, 20); }
        /// <summary>
        /// Names come in pairs that differ only in letter case, such as dG here and dg below. C# is
        /// case-sensitive, so both compile as separate members. Any renaming or tooling that
        /// ignores case would make each pair collide.
        /// </summary>
        public static string dG() { return baz[376] ?? bba(376, 8040, 13); }
        public static string dg() { return baz[377] ?? bba(377, 8053, 22); }
        public static string dH() { return baz[378] ?? bba(378, 8075, 16); }
        public static string dh() { return baz[379] ?? bba(379, 8091, 18); }
        public static string dI() { return baz[380] ?? bba(380, 8109, 21); }
        public static string di() { return baz[381] ?? bba(381, 8130, 11); }
        public static string dJ() { return baz[382] ?? bba(382, 8141, 12); }
        public static string dj() { return baz[383] ?? bba(383, 8153, 16); }
        public static string dK() { return baz[384] ?? bba(384, 8169, 19); }
        public static string dk() { return baz[385] ?? bba(385, 8188, 16); }
        public static string dL() { return baz[386] ?? bba(386, 8204, 18); }
        public static string dl() { return baz[387] ?? bba(387, 8222, 14); }
        public static string dM() { return baz[388] ?? bba(388, 8236, 14); }
        /// <summary>
        /// dm covers 52 positions, from 8250 up to 8302, and dN starts at 8302. Longer entries sit
        /// among short ones without changing the rule.
        /// </summary>
        public static string dm() { return baz[389] ?? bba(389, 8250, 52); }
        public static string dN() { return baz[390] ?? bba(390, 8302, 24); }
        public static string dn() { return baz[391] ?? bba(391, 8326, 136); }
        public static string dO() { return baz[392] ?? bba(392, 8462, 260); }
        /// <summary>
        /// The @ prefix lets the C# keyword do serve as a method name, and callers must write it as
        /// pj.@do(). Without the prefix the declaration does not compile.
        /// </summary>
        public static string @do() { return baz[393] ?? bba(393, 8722, 6); }
        public static string dP() { return baz[394] ?? bba(394, 8728, 22); }
        public static string dp() { return baz[395] ?? bba(395, 8750, 107); }
        public static string dQ() { return baz[396] ?? bba(396, 8857, 273); }
        /// <summary>
        /// dq and dR both have length 3 but read from separate ranges, 9130 and 9133. Equal lengths
        /// say nothing about equal content, so they cannot be merged into one accessor.
        /// </summary>
        public static string dq() { return baz[397] ?? bba(397, 9130, 3); }
        public static string dR() { return baz[398] ?? bba(398, 9133, 3); }
        public static string dr() { return baz[399] ?? bba(399, 9136, 21); }
        public static string dS() { return baz[400] ?? bba(400, 9157, 29); }
        public static string ds() { return baz[401] ?? bba(401, 9186, 22); }
        public static string dT() { return baz[402] ?? bba(402, 9208, 13); }
        public static string dt() { return baz[403] ?? bba(403, 9221, 14); }
        public static string dU() { return baz[404] ?? bba(404, 9235, 17); }
        public static string du() { return baz[405] ?? bba(405, 9252, 18); }
        public static string dV() { return baz[406] ?? bba(406, 9270, 23); }
        public static string dv() { return baz[407] ?? bba(407, 9293, 8); }
        public static string dW() { return baz[408] ?? bba(408, 9301, 10); }
        public static string dw() { return baz[409] ?? bba(409, 9311, 22); }
        public static string dX() { return baz[410] ?? bba(410, 9333, 7); }
        public static string dx() { return baz[411] ?? bba(411, 9340, 13); }
        public static string dY() { return baz[412] ?? bba(412, 9353, 29); }
        public static string dy() { return baz[413] ?? bba(413, 9382, 34); }
        public static string dZ() { return baz[414] ?? bba(414, 9416, 33); }
        public static string dz() { return baz[415] ?? bba(415, 9449, 6); }
        public static string EA() { return baz[416] ?? bba(416, 9455, 7); }
        public static string Ea() { return baz[417] ?? bba(417, 9462, 5); }
        public static string EB() { return baz[418] ?? bba(418, 9467, 10); }
        public static string Eb() { return baz[419] ?? bba(419, 9477, 53); }
        public static string EC() { return baz[420] ?? bba(420, 9530, 14); }
        public static string Ec() { return baz[421] ?? bba(421, 9544, 31); }
        public static string ED() { return baz[422] ?? bba(422, 9575, 67); }
        public static string Ed() { return baz[423] ?? bba(423, 9642, 12); }
        public static string EE() { return baz[424] ?? bba(424, 9654, 18); }
        public static string Ee() { return baz[425] ?? bba(425, 9672, 5); }
        /// <summary>
        /// A length of 1 still takes up one position. EF covers only 9677, so Ef starts at 9678.
        /// </summary>
        public static string EF() { return baz[426] ?? bba(426, 9677, 1); }
        public static string Ef() { return baz[427] ?? bba(427, 9678, 33); }
        public static string EG() { return baz[428] ?? bba(428, 9711, 10); }
        public static string Eg() { return baz[429] ?? bba(429, 9721, 11); }
        public static string EH() { return baz[430] ?? bba(430, 9732, 7); }
        public static string Eh() { return baz[431] ?? bba(431, 9739, 5); }
        public static string EI() { return baz[432] ?? bba(432, 9744, 8); }
        public static string Ei() { return baz[433] ?? bba(433, 9752, 13); }
        public static string EJ() { return baz[434] ?? bba(434, 9765, 7); }
        public static string Ej() { return baz[435] ?? bba(435, 9772, 6); }
        public static string EK() { return baz[436] ?? bba(436, 9778, 5); }
        public static string Ek() { return baz[437] ?? bba(437, 9783, 11); }
        public static string EL() { return baz[438] ?? bba(438, 9794, 10); }
        public static string El() { return baz[439] ?? bba(439, 9804, 7); }
        public static string EM() { return baz[440] ?? bba(440, 9811, 5); }
        public static string Em() { return baz[441] ?? bba(441, 9816, 2); }
        public static string EN() { return baz[442] ?? bba(442, 9818, 6); }
        public static string En() { return baz[443] ?? bba(443, 9824, 14); }
        public static string EO() { return baz[444] ?? bba(444, 9838, 13); }
        public static string Eo() { return baz[445] ?? bba(445, 9851, 24); }
        public static string EP() { return baz[446] ?? bba(446, 9875, 19); }
        public static string Ep() { return baz[447] ?? bba(447, 9894, 6); }
        public static string EQ() { return baz[448] ?? bba(448, 9900, 2); }
        public static string Eq() { return baz[449] ?? bba(449, 9902, 7); }
        public static string ER() { return baz[450] ?? bba(450, 9909, 13); }
        public static string Er() { return baz[451] ?? bba(451, 9922, 10); }
        public static string ES() { return baz[452] ?? bba(452, 9932, 34); }
        public static string Es() { return baz[453] ?? bba(453, 9966, 59); }
        /// <summary>
        /// Offsets grow past 10000 here with no change in how they are passed: 9966 + 59 = 10025.
        /// </summary>
        public static string ET() { return baz[454] ?? bba(454, 10025, 4); }
        public static string Et() { return baz[455] ?? bba(455, 10029, 11); }
        public static string EU() { return baz[456] ?? bba(456, 10040, 18); }
        public static string Eu() { return baz[457] ?? bba(457, 10058, 17); }
        public static string EV() { return baz[458] ?? bba(458, 10075, 19); }
        public static string Ev() { return baz[459] ?? bba(459, 10094, 5); }
        public static string EW() { return baz[460] ?? bba(460, 10099, 17); }
        public static string Ew() { return baz[461] ?? bba(461, 10116, 4); }
        public static string EX() { return baz[462] ?? bba(462, 10120, 5); }
        public static string Ex() { return baz[463] ?? bba(463, 10125, 2); }
        public static string EY() { return baz[464] ?? bba(464, 10127, 3); }
        public static string Ey() { return baz[465] ?? bba(465, 10130, 5); }
        public static string EZ() { return baz[466] ?? bba(466, 10135, 14); }
        public static string Ez() { return baz[467] ?? bba(467, 10149, 16); }
        public static string eA() { return baz[468] ?? bba(468, 10165, 3); }
        public static string ea() { return baz[469] ?? bba(469, 10168, 8); }
        public static string eB() { return baz[470] ?? bba(470, 10176, 11); }
        public static string eb() { return baz[471] ?? bba(471, 10187, 4); }
        public static string eC() { return baz[472] ?? bba(472, 10191, 5); }
        public static string ec() { return baz[473] ?? bba(473, 10196, 9); }
        public static string eD() { return baz[474] ?? bba(474, 10205, 9); }
        public static string ed() { return baz[475] ?? bba(475, 10214, 4); }
        public static string eE() { return baz[476] ?? bba(476, 10218, 3); }
        public static string ee() { return baz[477] ?? bba(477, 10221, 5); }
        public static string eF() { return baz[478] ?? bba(478, 10226, 2); }
        public static string ef() { return baz[479] ?? bba(479, 10228, 4); }
        public static string eG() { return baz[480] ?? bba(480, 10232, 5); }
        public static string eg() { return baz[481] ?? bba(481, 10237, 11); }
        public static string eH() { return baz[482] ?? bba(482, 10248, 3); }
        public static string eh() { return baz[483] ?? bba(483, 10251, 4); }
        public static string eI() { return baz[484] ?? bba(484, 10255, 1); }
        public static string ei() { return baz[485] ?? bba(485, 10256, 5); }
        public static string eJ() { return baz[486] ?? bba(486, 10261, 1); }
        public static string ej() { return baz[487] ?? bba(487, 10262, 4); }
        public static string eK() { return baz[488] ?? bba(488, 10266, 1); }
        public static string ek() { return baz[489] ?? bba(489, 10267, 4); }
        public static string eL() { return baz[490] ?? bba(490, 10271, 8); }
        public static string el() { return baz[491] ?? bba(491, 10279, 4); }
        public static string eM() { return baz[492] ?? bba(492, 10283, 6); }
        public static string em() { return baz[493] ?? bba(493, 10289, 4); }
        public static string eN() { return baz[494] ?? bba(494, 10293, 13); }
        public static string en() { return baz[495] ?? bba(495, 10306, 21); }
        public static string eO() { return baz[496] ?? bba(496, 10327, 13); }
        public static string eo() { return baz[497] ?? bba(497, 10340, 56); }
        public static string eP() { return baz[498] ?? bba(498, 10396, 15); }
        public static string ep() { return baz[499] ?? bba(499, 10411, 14); }
        public static string eQ() { return baz[500] ?? bba(500, 10425, 14); }
        public static string eq() { return baz[501] ?? bba(501, 10439, 16); }
        public static string eR() { return baz[502] ?? bba(502, 10455, 15); }
        public static string er() { return baz[503] ?? bba(503, 10470, 15); }
        public static string eS() { return baz[504] ?? bba(504, 10485, 5); }
        public static string es() { return baz[505] ?? bba(505, 10490, 7); }
        public static string eT() { return baz[506] ?? bba(506, 10497, 8); }
        public static string et() { return baz[507] ?? bba(507, 10505, 14); }
        public static string eU() { return baz[508] ?? bba(508, 10519, 5); }
        public static string eu() { return baz[509] ?? bba(509, 10524, 7); }
        public static string eV() { return baz[510] ?? bba(510, 10531, 6); }
        public static string ev() { return baz[511] ?? bba(511, 10537, 9); }
        public static string eW() { return baz[512] ?? bba(512, 10546, 12); }
        public static string ew() { return baz[513] ?? bba(513, 10558, 14); }
        public static string eX() { return baz[514] ?? bba(514, 10572, 10); }
        public static string ex() { return baz[515] ?? bba(515, 10582, 10); }
        public static string eY() { return baz[516] ?? bba(516, 10592, 4); }
        public static string ey() { return baz[517] ?? bba(517, 10596, 11); }
        public static string eZ() { return baz[518] ?? bba(518, 10607, 6); }
        public static string ez() { return baz[519] ?? bba(519, 10613, 15); }
        public static string FA() { return baz[520] ?? bba(520, 10628, 5); }
        public static string Fa() { return baz[521] ?? bba(521, 10633, 7); }
        public static string FB() { return baz[522] ?? bba(522, 10640, 7); }
        public static string Fb() { return baz[523] ?? bba(523, 10647, 8); }
        public static string FC() { return baz[524] ?? bba(524, 10655, 12); }
        public static string Fc() { return baz[525] ?? bba(525, 10667, 17); }
        public static string FD() { return baz[526] ?? bba(526, 10684, 10); }
        public static string Fd() { return baz[527] ?? bba(527, 10694, 12); }
        public static string FE() { return baz[528] ?? bba(528, 10706, 17); }
        public static string Fe() { return baz[529] ?? bba(529, 10723, 5); }
        public static string FF() { return baz[530] ?? bba(530, 10728, 8); }
        public static string Ff() { return baz[531] ?? bba(531, 10736, 11); }
        public static string FG() { return baz[532] ?? bba(532, 10747, 7); }
        public static string Fg() { return baz[533] ?? bba(533, 10754, 14); }
        public static string FH() { return baz[534] ?? bba(534, 10768, 9); }
        public static string Fh() { return baz[535] ?? bba(535, 10777, 22); }
        /// <summary>
        /// FI starts a run of longer entries. 10799 + 137 = 10936 is where Fi starts, and 10936 +
        /// 90 = 11026 is where FJ starts.
        /// </summary>
        public static string FI() { return baz[536] ?? bba(536, 10799, 137); }
        public static string Fi() { return baz[537] ?? bba(537, 10936, 90); }
        public static string FJ() { return baz[538] ?? bba(538, 11026, 63); }
        public static string Fj() { return baz[539] ?? bba(539, 11089, 41); }
        public static string FK() { return baz[540] ?? bba(540, 11130, 42); }
        public static string Fk() { return baz[541] ?? bba(541, 11172, 61); }
        public static string FL() { return baz[542] ?? bba(542, 11233, 38); }
        public static string Fl() { return baz[543] ?? bba(543, 11271, 18); }
        public static string FM() { return baz[544] ?? bba(544, 11289, 10); }
        public static string Fm() { return baz[545] ?? bba(545, 11299, 6); }
        public static string FN() { return baz[546] ?? bba(546, 11305, 127); }
        public static string Fn() { return baz[547] ?? bba(547, 11432, 11); }
        public static string FO() { return baz[548] ?? bba(548, 11443, 9); }
        public static string Fo() { return baz[549] ?? bba(549, 11452, 6); }
        public static string FP() { return baz[550] ?? bba(550, 11458, 10); }
        public static string Fp() { return baz[551] ?? bba(551, 11468, 8); }
        public static string FQ() { return baz[552] ?? bba(552, 11476, 11); }
        public static string Fq() { return baz[553] ?? bba(553, 11487, 17); }
        public static string FR() { return baz[554] ?? bba(554, 11504, 21); }
        public static string Fr() { return baz[555] ?? bba(555, 11525, 13); }
        public static string FS() { return baz[556] ?? bba(556, 11538, 10); }
        public static string Fs() { return baz[557] ?? bba(557, 11548, 10); }
        /// <summary>
        /// A dense run of entries of length 1 to 3 runs from 11558 to 11581. The same rule holds
        /// throughout: FU at 11564 with length 1 puts Fu at 11565.
        /// </summary>
        public static string FT() { return baz[558] ?? bba(558, 11558, 3); }
        public static string Ft() { return baz[559] ?? bba(559, 11561, 3); }
        public static string FU() { return baz[560] ?? bba(560, 11564, 1); }
        public static string Fu() { return baz[561] ?? bba(561, 11565, 2); }
        public static string FV() { return baz[562] ?? bba(562, 11567, 2); }
        public static string Fv() { return baz[563] ?? bba(563, 11569, 1); }
        public static string FW() { return baz[564] ?? bba(564, 11570, 2); }
        public static string Fw() { return baz[565] ?? bba(565, 11572, 1); }
        public static string FX() { return baz[566] ?? bba(566, 11573, 2); }
        public static string Fx() { return baz[567] ?? bba(567, 11575, 2); }
        public static string FY() { return baz[568] ?? bba(568, 11577, 1); }
        public static string Fy() { return baz[569] ?? bba(569, 11578, 2); }
        public static string FZ() { return baz[570] ?? bba(570, 11580, 1); }
        public static string Fz() { return baz[571] ?? bba(571, 11581, 12); }
        public static string fA() { return baz[572] ?? bba(572, 11593, 14); }
        public static string fa() { return baz[573] ?? bba(573, 11607, 17); }
        public static string fB() { return baz[574] ?? bba(574, 11624, 16); }
        public static string fb() { return baz[575] ?? bba(575, 11640, 19); }
        public static string fC() { return baz[576] ?? bba(576, 11659, 17); }
        public static string fc() { return baz[577] ?? bba(577, 11676, 18); }
        public static string fD() { return baz[578] ?? bba(578, 11694, 21); }
        public static string fd() { return baz[579] ?? bba(579, 11715, 21); }
        public static string fE() { return baz[580] ?? bba(580, 11736, 16); }
        public static string fe() { return baz[581] ?? bba(581, 11752, 17); }
        public static string fF() { return baz[582] ?? bba(582, 11769, 15); }
        public static string ff() { return baz[583] ?? bba(583, 11784, 18); }
        public static string fG() { return baz[584] ?? bba(584, 11802, 16); }
        public static string fg() { return baz[585] ?? bba(585, 11818, 9); }
        public static string fH() { return baz[586] ?? bba(586, 11827, 20); }
        public static string fh() { return baz[587] ?? bba(587, 11847, 19); }
        public static string fI() { return baz[588] ?? bba(588, 11866, 11); }
        public static string fi() { return baz[589] ?? bba(589, 11877, 14); }
        /// <summary>
        /// fJ spans 123 positions, so fj begins at 11891 + 123 = 12014.
        /// </summary>
        public static string fJ() { return baz[590] ?? bba(590, 11891, 123); }
        public static string fj() { return baz[591] ?? bba(591, 12014, 12); }
        public static string fK() { return baz[592] ?? bba(592, 12026, 8); }
        public static string fk() { return baz[593] ?? bba(593, 12034, 9); }
        public static string fL() { return baz[594] ?? bba(594, 12043, 14); }
        public static string fl() { return baz[595] ?? bba(595, 12057, 12); }
        public static string fM() { return baz[596] ?? bba(596, 12069, 13); }
        public static string fm() { return baz[597] ?? bba(597, 12082, 14); }
        public static string fN() { return baz[598] ?? bba(598, 12096, 20); }
        public static string fn() { return baz[599] ?? bba(599, 12116, 17); }
        public static string fO() { return baz[600] ?? bba(600, 12133, 17); }
        public static string fo() { return baz[601] ?? bba(601, 12150, 18); }
        public static string fP() { return baz[602] ?? bba(602, 12168, 22); }
        public static string fp() { return baz[603] ?? bba(603, 12190, 14); }
        public static string fQ() { return baz[604] ?? bba(604, 12204, 8); }
        public static string fq() { return baz[605] ?? bba(605, 12212, 13); }
        public static string fR() { return baz[606] ?? bba(606, 12225, 9); }
        public static string fr() { return baz[607] ?? bba(607, 12234, 11); }
        public static string fS() { return baz[608] ?? bba(608, 12245, 14); }
        public static string fs() { return baz[609] ?? bba(609, 12259, 13); }
        public static string fT() { return baz[610] ?? bba(610, 12272, 20); }
        public static string ft() { return baz[611] ?? bba(611, 12292, 7); }
        public static string fU() { return baz[612] ?? bba(612, 12299, 11); }
        public static string fu() { return baz[613] ?? bba(613, 12310, 6); }
        public static string fV() { return baz[614] ?? bba(614, 12316, 4); }
        /// <summary>
        /// fv is another single-position entry at 12320, so fW follows at 12321.
        /// </summary>
        public static string fv() { return baz[615] ?? bba(615, 12320, 1); }
        public static string fW() { return baz[616] ?? bba(616, 12321, 14); }
        public static string fw() { return baz[617] ?? bba(617, 12335, 10); }
        public static string fX() { return baz[618] ?? bba(618, 12345, 11); }
        public static string fx() { return baz[619] ?? bba(619, 12356, 6); }
        public static string fY() { return baz[620] ?? bba(620, 12362, 11); }
        public static string fy() { return baz[621] ?? bba(621, 12373, 9); }
        public static string fZ() { return baz[622] ?? bba(622, 12382, 10); }
        public static string fz() { return baz[623] ?? bba(623, 12392, 15); }
        public static string GA() { return baz[624] ?? bba(624, 12407, 13); }
        public static string Ga() { return baz[625] ?? bba(625, 12420, 15); }
        public static string GB() { return baz[626] ?? bba(626, 12435, 18); }
        public static string Gb() { return baz[627] ?? bba(627, 12453, 16); }
        public static string GC() { return baz[628] ?? bba(628, 12469, 17); }
        public static string Gc() { return baz[629] ?? bba(629, 12486, 12); }
        public static string GD() { return baz[630] ?? bba(630, 12498, 12); }
        public static string Gd() { return baz[631] ?? bba(631, 12510, 20); }
        public static string GE() { return baz[632] ?? bba(632, 12530, 15); }
        public static string Ge() { return baz[633] ?? bba(633, 12545, 24); }
        public static string GF() { return baz[634] ?? bba(634, 12569, 19); }
        public static string Gf() { return baz[635] ?? bba(635, 12588, 18); }
        public static string GG() { return baz[636] ?? bba(636, 12606, 14); }
        public static string Gg() { return baz[637] ?? bba(637, 12620, 8); }
        public static string GH() { return baz[638] ?? bba(638, 12628, 17); }
        public static string Gh() { return baz[639] ?? bba(639, 12645, 17); }
        public static string GI() { return baz[640] ?? bba(640, 12662, 9); }
        public static string Gi() { return baz[641] ?? bba(641, 12671, 17); }
        /// <summary>
        /// GJ and Gj are next to each other yet differ widely in length. 12688 + 110 = 12798 is
        /// where Gj starts, and 12798 + 173 = 12971 is where GK starts.
        /// </summary>
        public static string GJ() { return baz[642] ?? bba(642, 12688, 110); }
        public static string Gj() { return baz[643] ?? bba(643, 12798, 173); }
        public static string GK() { return baz[644] ?? bba(644, 12971, 46); }
        public static string Gk() { return baz[645] ?? bba(645, 13017, 54); }
        public static string GL() { return baz[646] ?? bba(646, 13071, 55); }
        public static string Gl() { return baz[647] ?? bba(647, 13126, 28); }
        public static string GM() { return baz[648] ?? bba(648, 13154, 15); }
        public static string Gm() { return baz[649] ?? bba(649, 13169, 17); }
        public static string GN() { return baz[650] ?? bba(650, 13186, 20); }
        public static string Gn() { return baz[651] ?? bba(651, 13206, 22); }
        public static string GO() { return baz[652] ?? bba(652, 13228, 17); }
        public static string Go() { return baz[653] ?? bba(653, 13245, 12); }
        public static string GP() { return baz[654] ?? bba(654, 13257, 38); }
        public static string Gp() { return baz[655] ?? bba(655, 13295, 46); }
        public static string GQ() { return baz[656] ?? bba(656, 13341, 52); }
        public static string Gq() { return baz[657] ?? bba(657, 13393, 14); }
        public static string GR() { return baz[658] ?? bba(658, 13407, 16); }
        public static string Gr() { return baz[659] ?? bba(659, 13423, 18); }
        public static string GS() { return baz[660] ?? bba(660, 13441, 21); }
        public static string Gs() { return baz[661] ?? bba(661, 13462, 23); }
        public static string GT() { return baz[662] ?? bba(662, 13485, 18); }
        public static string Gt() { return baz[663] ?? bba(663, 13503, 13); }
        public static string GU() { return baz[664] ?? bba(664, 13516, 14); }
        public static string Gu() { return baz[665] ?? bba(665, 13530, 13); }
        public static string GV() { return baz[666] ?? bba(666, 13543, 17); }
        public static string Gv() { return baz[667] ?? bba(667, 13560, 20); }
        public static string GW() { return baz[668] ?? bba(668, 13580, 22); }
        public static string Gw() { return baz[669] ?? bba(669, 13602, 24); }
        public static string GX() { return baz[670] ?? bba(670, 13626, 17); }
        public static string Gx() { return baz[671] ?? bba(671, 13643, 21); }
        public static string GY() { return baz[672] ?? bba(672, 13664, 19); }
        public static string Gy() { return baz[673] ?? bba(673, 13683, 18); }
        public static string GZ() { return baz[674] ?? bba(674, 13701, 15); }
        public static string Gz() { return baz[675] ?? bba(675, 13716, 36); }
        public static string gA() { return baz[676] ?? bba(676, 13752, 47); }
        /// <summary>
        /// ga has the longest range in this list. 13799 + 334 = 14133 is where gB starts.
        /// </summary>
        public static string ga() { return baz[677] ?? bba(677, 13799, 334); }
        public static string gB() { return baz[678] ?? bba(678, 14133, 73); }
        public static string gb() { return baz[679] ?? bba(679, 14206, 19); }
        public static string gC() { return baz[680] ?? bba(680, 14225, 142); }
        public static string gc() { return baz[681] ?? bba(681, 14367, 104); }
        public static string gD() { return baz[682] ?? bba(682, 14471, 29); }
        public static string gd() { return baz[683] ?? bba(683, 14500, 47); }
        public static string gE() { return baz[684] ?? bba(684, 14547, 15); }
        public static string ge() { return baz[685] ?? bba(685, 14562, 17); }
        public static string gF() { return baz[686] ?? bba(686, 14579, 16); }
        public static string gf() { return baz[687] ?? bba(687, 14595, 18); }
        public static string gG() { return baz[688] ?? bba(688, 14613, 34); }
        public static string gg() { return baz[689] ?? bba(689, 14647, 12); }
        public static string gH() { return baz[690] ?? bba(690, 14659, 28); }
        public static string gh() { return baz[691] ?? bba(691, 14687, 62); }
        public static string gI() { return baz[692] ?? bba(692, 14749, 49); }
        public static string gi() { return baz[693] ?? bba(693, 14798, 34); }
        /// <summary>
        /// gJ takes two positions, 14832 and 14833, so gj starts at 14834.
        /// </summary>
        public static string gJ() { return baz[694] ?? bba(694, 14832, 2); }
        public static string gj() { return baz[695] ?? bba(695, 14834, 71); }
        public static string gK() { return baz[696] ?? bba(696, 14905, 16); }
        public static string gk() { return baz[697] ?? bba(697, 14921, 34); }
        public static string gL() { return baz[698] ?? bba(698, 14955, 9); }
        public static string gl() { return baz[699] ?? bba(699, 14964, 16); }
        public static string gM() { return baz[700] ?? bba(700, 14980, 20); }
        public static string gm() { return baz[701] ?? bba(701, 15000, 13); }
        public static string gN() { return baz[702] ?? bba(702, 15013, 19); }
        public static string gn() { return baz[703] ?? bba(703, 15032, 38); }
        public static string gO() { return baz[704] ?? bba(704, 15070, 18); }
        public static string go() { return baz[705] ?? bba(705, 15088, 17); }
        public static string gP() { return baz[706] ?? bba(706, 15105, 35); }
        public static string gp() { return baz[707] ?? bba(707, 15140, 88); }
        public static string gQ() { return baz[708] ?? bba(708, 15228, 7); }
        public static string gq() { return baz[709] ?? bba(709, 15235, 22); }
        public static string gR() { return baz[710] ?? bba(710, 15257, 26); }
        public static string gr() { return baz[711] ?? bba(711, 15283, 30); }
        public static string gS() { return baz[712] ?? bba(712, 15313, 14); }
        public static string gs() { return baz[713] ?? bba(713, 15327, 42); }
        public static string gT() { return baz[714] ?? bba(714, 15369, 20); }
        public static string gt() { return baz[715] ?? bba(715, 15389, 8); }
        public static string gU() { return baz[716] ?? bba(716, 15397, 11); }
        public static string gu() { return baz[717] ?? bba(717, 15408, 12); }
        public static string gV() { return baz[718] ?? bba(718, 15420, 13); }
        public static string gv() { return baz[719] ?? bba(719, 15433, 12); }
        public static string gW() { return baz[720] ?? bba(720, 15445, 17); }
        public static string gw() { return baz[721] ?? bba(721, 15462, 21); }
        public static string gX() { return baz[722] ?? bba(722, 15483, 21); }
        public static string gx() { return baz[723] ?? bba(723, 15504, 20); }
        public static string gY() { return baz[724] ?? bba(724, 15524, 39); }
        public static string gy() { return baz[725] ?? bba(725, 15563, 39); }
        public static string gZ() { return baz[726] ?? bba(726, 15602, 33); }
        public static string gz() { return baz[727] ?? bba(727, 15635, 14); }
        /// <summary>
        /// HA, Ha, HB, HC and Hc all have lengths near 40 but are separate ranges. For example,
        /// 15649 + 39 = 15688 is where Ha starts.
        /// </summary>
        public static string HA() { return baz[728] ?? bba(728, 15649, 39); }
        public static string Ha() { return baz[729] ?? bba(729, 15688, 40); }
        public static string HB() { return baz[730] ?? bba(730, 15728, 39); }
        public static string Hb() { return baz[731] ?? bba(731, 15767, 71); }
        public static string HC() { return baz[732] ?? bba(732, 15838, 40); }
        public static string Hc() { return baz[733] ?? bba(733, 15878, 40); }
        public static string HD() { return baz[734] ?? bba(734, 15918, 16); }
        public static string Hd() { return baz[735] ?? bba(735, 15934, 16); }
        public static string HE() { return baz[736] ?? bba(736, 15950, 17); }
        public static string He() { return baz[737] ?? bba(737, 15967, 16); }
        public static string HF() { return baz[738] ?? bba(738, 15983, 25); }
        public static string Hf() { return baz[739] ?? bba(739, 16008, 25); }
        public static string HG() { return baz[740] ?? bba(740, 16033, 22); }
        public static string Hg() { return baz[741] ?? bba(741, 16055, 20); }
        public static string HH() { return baz[742] ?? bba(742, 16075, 27); }
        public static string Hh() { return baz[743] ?? bba(743, 16102, 27); }
        public static string HI() { return baz[744] ?? bba(744, 16129, 15); }
        public static string Hi() { return baz[745] ?? bba(745, 16144, 33); }
        public static string HJ() { return baz[746] ?? bba(746, 16177, 53); }
        public static string Hj() { return baz[747] ?? bba(747, 16230, 14); }
        /// <summary>
        /// HK reads slot 748, so baz must hold at least 749 entries, or this read throws
        /// IndexOutOfRangeException before bba is reached. Its range ends at 16244 + 9 = 16253. An
        /// accessor added after it would use index 749 and start at 16253.
        /// </summary>
        public static string HK() { return baz[748] ?? bba(748, 16244, 9); }
    }
}
