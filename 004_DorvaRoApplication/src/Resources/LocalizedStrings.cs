/*
 * Exposes one static string accessor per index from 4282 to 4562, 281 in all, each built the same
 * way. An accessor reads Cache at its own index and returns that value when it is non-null; only
 * on null does the ?? operator evaluate the flm call, which receives the same index and two more
 * integers. Those pairs chain: each call's second argument equals the previous call's second plus
 * third argument, so the calls tile 125010 up to 133419, a span of 8409, with no gap or overlap.
 */
namespace Resources {
internal partial class LocalizedStrings
{
        /// <summary>
        /// Reads Cache[4282] first and, because ?? short-circuits, evaluates flm only when that
        /// entry is null; the call passes 125010 and 11, and 125010 + 11 = 125021 is the second
        /// argument of GetStringEntry4283.
        /// </summary>
        public static string GetStringEntry4282()
{
return Cache[4282] ?? flm(4282, 125010, 11);
}
        /// <summary>
        /// Keeps the chain: 125021 + 13 = 125034, exactly the second argument of
        /// GetStringEntry4284, so editing either number here without shifting every later second
        /// argument would open a gap or overlap.
        /// </summary>
        public static string GetStringEntry4283()
{
return Cache[4283] ?? flm(4283, 125021, 13);
}
        public static string GetStringEntry4284()
{
return Cache[4284] ?? flm(4284, 125034, 17);
}
        public static string GetStringEntry4285()
{
return Cache[4285] ?? flm(4285, 125051, 11);
}
        public static string GetStringEntry4286()
{
return Cache[4286] ?? flm(4286, 125062, 13);
}
        public static string GetStringEntry4287()
{
return Cache[4287] ?? flm(4287, 125075, 9);
}
        public static string GetStringEntry4288()
{
return Cache[4288] ?? flm(4288, 125084, 17);
}
        public static string GetStringEntry4289()
{
return Cache[4289] ?? flm(4289, 125101, 19);
}
        public static string GetStringEntry4290()
{
return Cache[4290] ?? flm(4290, 125120, 16);
}
        /// <summary>
        /// A third argument of 5 moves the chain only from 125136 to 125141, which is where
        /// GetStringEntry4292 picks it up.
        /// </summary>
        public static string GetStringEntry4291()
{
return Cache[4291] ?? flm(4291, 125136, 5);
}
        public static string GetStringEntry4292()
{
return Cache[4292] ?? flm(4292, 125141, 7);
}
        public static string GetStringEntry4293()
{
return Cache[4293] ?? flm(4293, 125148, 10);
}
        /// <summary>
        /// 125158 + 4 = 125162, matching the second argument of GetStringEntry4295.
        /// </summary>
        public static string GetStringEntry4294()
{
return Cache[4294] ?? flm(4294, 125158, 4);
}
        public static string GetStringEntry4295()
{
return Cache[4295] ?? flm(4295, 125162, 14);
}
        public static string GetStringEntry4296()
{
return Cache[4296] ?? flm(4296, 125176, 10);
}
        /// <summary>
        /// 125186 + 21 = 125207; this entry and GetStringEntry4298 are the two longest steps before
        /// GetStringEntry4355.
        /// </summary>
        public static string GetStringEntry4297()
{
return Cache[4297] ?? flm(4297, 125186, 21);
}
        /// <summary>
        /// 125207 + 22 = 125229; 22 is the largest third argument before GetStringEntry4355, so
        /// entries 4282 through 4354 together cover 125010 to 125975, 965 in total.
        /// </summary>
        public static string GetStringEntry4298()
{
return Cache[4298] ?? flm(4298, 125207, 22);
}
        public static string GetStringEntry4299()
{
return Cache[4299] ?? flm(4299, 125229, 19);
}
        public static string GetStringEntry4300()
{
return Cache[4300] ?? flm(4300, 125248, 16);
}
        /// <summary>
        /// 125264 + 4 = 125268; this step of 4 and the one in GetStringEntry4294 are the smallest
        /// before GetStringEntry4369.
        /// </summary>
        public static string GetStringEntry4301()
{
return Cache[4301] ?? flm(4301, 125264, 4);
}
        public static string GetStringEntry4302()
{
return Cache[4302] ?? flm(4302, 125268, 14);
}
        public static string GetStringEntry4303()
{
return Cache[4303] ?? flm(4303, 125282, 15);
}
        /// <summary>
        /// 125297 + 10 = 125307, the second argument of GetStringEntry4305.
        /// </summary>
        public static string GetStringEntry4304()
{
return Cache[4304] ?? flm(4304, 125297, 10);
}
        public static string GetStringEntry4305()
{
return Cache[4305] ?? flm(4305, 125307, 13);
}
        public static string GetStringEntry4306()
{
return Cache[4306] ?? flm(4306, 125320, 16);
}
        public static string GetStringEntry4307()
{
return Cache[4307] ?? flm(4307, 125336, 17);
}
        public static string GetStringEntry4308()
{
return Cache[4308] ?? flm(4308, 125353, 11);
}
        public static string GetStringEntry4309()
{
return Cache[4309] ?? flm(4309, 125364, 17);
}
        /// <summary>
        /// The method suffix, the Cache index and the first flm argument are all 4310, as in every
        /// accessor; keeping the three equal means a lookup and its fallback use the same index.
        /// </summary>
        public static string GetStringEntry4310()
{
return Cache[4310] ?? flm(4310, 125381, 11);
}
        public static string GetStringEntry4311()
{
return Cache[4311] ?? flm(4311, 125392, 19);
}
        public static string GetStringEntry4312()
{
return Cache[4312] ?? flm(4312, 125411, 18);
}
        public static string GetStringEntry4313()
{
return Cache[4313] ?? flm(4313, 125429, 16);
}
        public static string GetStringEntry4314()
{
return Cache[4314] ?? flm(4314, 125445, 12);
}
        public static string GetStringEntry4315()
{
return Cache[4315] ?? flm(4315, 125457, 18);
}
        /// <summary>
        /// Two equal steps in a row: 125457 + 18 = 125475 for GetStringEntry4315 and 125475 + 18 =
        /// 125493 here, the start passed by GetStringEntry4317.
        /// </summary>
        public static string GetStringEntry4316()
{
return Cache[4316] ?? flm(4316, 125475, 18);
}
        public static string GetStringEntry4317()
{
return Cache[4317] ?? flm(4317, 125493, 17);
}
        public static string GetStringEntry4318()
{
return Cache[4318] ?? flm(4318, 125510, 13);
}
        public static string GetStringEntry4319()
{
return Cache[4319] ?? flm(4319, 125523, 11);
}
        public static string GetStringEntry4320()
{
return Cache[4320] ?? flm(4320, 125534, 14);
}
        /// <summary>
        /// 125548 + 18 = 125566, so GetStringEntry4322 continues at 125566 with a step of 16.
        /// </summary>
        public static string GetStringEntry4321()
{
return Cache[4321] ?? flm(4321, 125548, 18);
}
        public static string GetStringEntry4322()
{
return Cache[4322] ?? flm(4322, 125566, 16);
}
        public static string GetStringEntry4323()
{
return Cache[4323] ?? flm(4323, 125582, 17);
}
        public static string GetStringEntry4324()
{
return Cache[4324] ?? flm(4324, 125599, 16);
}
        public static string GetStringEntry4325()
{
return Cache[4325] ?? flm(4325, 125615, 16);
}
        public static string GetStringEntry4326()
{
return Cache[4326] ?? flm(4326, 125631, 19);
}
        public static string GetStringEntry4327()
{
return Cache[4327] ?? flm(4327, 125650, 16);
}
        /// <summary>
        /// 125666 + 5 = 125671 feeds GetStringEntry4329; the step size varies per entry, so no
        /// entry's second argument can be computed from its index alone, only by summing every
        /// earlier step.
        /// </summary>
        public static string GetStringEntry4328()
{
return Cache[4328] ?? flm(4328, 125666, 5);
}
        public static string GetStringEntry4329()
{
return Cache[4329] ?? flm(4329, 125671, 9);
}
        public static string GetStringEntry4330()
{
return Cache[4330] ?? flm(4330, 125680, 16);
}
        public static string GetStringEntry4331()
{
return Cache[4331] ?? flm(4331, 125696, 13);
}
        public static string GetStringEntry4332()
{
return Cache[4332] ?? flm(4332, 125709, 9);
}
        public static string GetStringEntry4333()
{
return Cache[4333] ?? flm(4333, 125718, 16);
}
        /// <summary>
        /// 125734 + 20 = 125754, where GetStringEntry4335 starts; 20 is one of only three values of
        /// 20 or more before GetStringEntry4355.
        /// </summary>
        public static string GetStringEntry4334()
{
return Cache[4334] ?? flm(4334, 125734, 20);
}
        public static string GetStringEntry4335()
{
return Cache[4335] ?? flm(4335, 125754, 11);
}
        public static string GetStringEntry4336()
{
return Cache[4336] ?? flm(4336, 125765, 8);
}
        public static string GetStringEntry4337()
{
return Cache[4337] ?? flm(4337, 125773, 10);
}
        /// <summary>
        /// 125783 + 5 = 125788, where GetStringEntry4339 picks up.
        /// </summary>
        public static string GetStringEntry4338()
{
return Cache[4338] ?? flm(4338, 125783, 5);
}
        public static string GetStringEntry4339()
{
return Cache[4339] ?? flm(4339, 125788, 10);
}
        public static string GetStringEntry4340()
{
return Cache[4340] ?? flm(4340, 125798, 10);
}
        public static string GetStringEntry4341()
{
return Cache[4341] ?? flm(4341, 125808, 14);
}
        public static string GetStringEntry4342()
{
return Cache[4342] ?? flm(4342, 125822, 16);
}
        public static string GetStringEntry4343()
{
return Cache[4343] ?? flm(4343, 125838, 17);
}
        public static string GetStringEntry4344()
{
return Cache[4344] ?? flm(4344, 125855, 9);
}
        public static string GetStringEntry4345()
{
return Cache[4345] ?? flm(4345, 125864, 16);
}
        public static string GetStringEntry4346()
{
return Cache[4346] ?? flm(4346, 125880, 11);
}
        public static string GetStringEntry4347()
{
return Cache[4347] ?? flm(4347, 125891, 14);
}
        public static string GetStringEntry4348()
{
return Cache[4348] ?? flm(4348, 125905, 9);
}
        /// <summary>
        /// This entry and GetStringEntry4350 both pass 7: 125914 + 7 = 125921 and 125921 + 7 =
        /// 125928, the start of GetStringEntry4351.
        /// </summary>
        public static string GetStringEntry4349()
{
return Cache[4349] ?? flm(4349, 125914, 7);
}
        public static string GetStringEntry4350()
{
return Cache[4350] ?? flm(4350, 125921, 7);
}
        public static string GetStringEntry4351()
{
return Cache[4351] ?? flm(4351, 125928, 12);
}
        public static string GetStringEntry4352()
{
return Cache[4352] ?? flm(4352, 125940, 8);
}
        public static string GetStringEntry4353()
{
return Cache[4353] ?? flm(4353, 125948, 13);
}
        public static string GetStringEntry4354()
{
return Cache[4354] ?? flm(4354, 125961, 14);
}
        /// <summary>
        /// The first large step: 125975 + 147 = 126122, more than six times the biggest earlier
        /// third argument of 22, yet the next accessor still starts exactly at 126122.
        /// </summary>
        public static string GetStringEntry4355()
{
return Cache[4355] ?? flm(4355, 125975, 147);
}
        public static string GetStringEntry4356()
{
return Cache[4356] ?? flm(4356, 126122, 13);
}
        /// <summary>
        /// 126135 + 61 = 126196; entries 4355 to 4359 alternate long and short third arguments,
        /// 147, 13, 61, 9 and 115.
        /// </summary>
        public static string GetStringEntry4357()
{
return Cache[4357] ?? flm(4357, 126135, 61);
}
        public static string GetStringEntry4358()
{
return Cache[4358] ?? flm(4358, 126196, 9);
}
        /// <summary>
        /// 126205 + 115 = 126320, so GetStringEntry4360 begins at 126320 with a third argument of
        /// 19.
        /// </summary>
        public static string GetStringEntry4359()
{
return Cache[4359] ?? flm(4359, 126205, 115);
}
        public static string GetStringEntry4360()
{
return Cache[4360] ?? flm(4360, 126320, 19);
}
        public static string GetStringEntry4361()
{
return Cache[4361] ?? flm(4361, 126339, 12);
}
        public static string GetStringEntry4362()
{
return Cache[4362] ?? flm(4362, 126351, 23);
}
        public static string GetStringEntry4363()
{
return Cache[4363] ?? flm(4363, 126374, 21);
}
        /// <summary>
        /// 126395 + 47 = 126442, the second argument of GetStringEntry4365.
        /// </summary>
        public static string GetStringEntry4364()
{
return Cache[4364] ?? flm(4364, 126395, 47);
}
        public static string GetStringEntry4365()
{
return Cache[4365] ?? flm(4365, 126442, 10);
}
        /// <summary>
        /// 126452 + 97 = 126549; after this entry the steps drop back to 11, 10, 4, 10, 10 and 6
        /// before the largest one in the file.
        /// </summary>
        public static string GetStringEntry4366()
{
return Cache[4366] ?? flm(4366, 126452, 97);
}
        public static string GetStringEntry4367()
{
return Cache[4367] ?? flm(4367, 126549, 11);
}
        public static string GetStringEntry4368()
{
return Cache[4368] ?? flm(4368, 126560, 10);
}
        /// <summary>
        /// A step of 4, from 126570 to 126574, which GetStringEntry4370 receives.
        /// </summary>
        public static string GetStringEntry4369()
{
return Cache[4369] ?? flm(4369, 126570, 4);
}
        public static string GetStringEntry4370()
{
return Cache[4370] ?? flm(4370, 126574, 10);
}
        public static string GetStringEntry4371()
{
return Cache[4371] ?? flm(4371, 126584, 10);
}
        /// <summary>
        /// 126594 + 6 = 126600, precisely the second argument of GetStringEntry4373, so the large
        /// entry that follows starts with no gap.
        /// </summary>
        public static string GetStringEntry4372()
{
return Cache[4372] ?? flm(4372, 126594, 6);
}
        /// <summary>
        /// The largest third argument in the file: 126600 + 2982 = 129582, which alone covers 2982
        /// of the 8409 spanned by all 281 calls, about 35 percent.
        /// </summary>
        public static string GetStringEntry4373()
{
return Cache[4373] ?? flm(4373, 126600, 2982);
}
        public static string GetStringEntry4374()
{
return Cache[4374] ?? flm(4374, 129582, 18);
}
        public static string GetStringEntry4375()
{
return Cache[4375] ?? flm(4375, 129600, 6);
}
        public static string GetStringEntry4376()
{
return Cache[4376] ?? flm(4376, 129606, 5);
}
        public static string GetStringEntry4377()
{
return Cache[4377] ?? flm(4377, 129611, 9);
}
        public static string GetStringEntry4378()
{
return Cache[4378] ?? flm(4378, 129620, 6);
}
        public static string GetStringEntry4379()
{
return Cache[4379] ?? flm(4379, 129626, 12);
}
        /// <summary>
        /// 129638 + 34 = 129672, where GetStringEntry4381 starts with a third argument of 8.
        /// </summary>
        public static string GetStringEntry4380()
{
return Cache[4380] ?? flm(4380, 129638, 34);
}
        public static string GetStringEntry4381()
{
return Cache[4381] ?? flm(4381, 129672, 8);
}
        public static string GetStringEntry4382()
{
return Cache[4382] ?? flm(4382, 129680, 18);
}
        public static string GetStringEntry4383()
{
return Cache[4383] ?? flm(4383, 129698, 18);
}
        public static string GetStringEntry4384()
{
return Cache[4384] ?? flm(4384, 129716, 30);
}
        /// <summary>
        /// 129746 + 27 = 129773; with 30 just before it, GetStringEntry4384 and this entry together
        /// advance the chain by 57 from 129716.
        /// </summary>
        public static string GetStringEntry4385()
{
return Cache[4385] ?? flm(4385, 129746, 27);
}
        public static string GetStringEntry4386()
{
return Cache[4386] ?? flm(4386, 129773, 14);
}
        public static string GetStringEntry4387()
{
return Cache[4387] ?? flm(4387, 129787, 20);
}
        public static string GetStringEntry4388()
{
return Cache[4388] ?? flm(4388, 129807, 12);
}
        /// <summary>
        /// 129819 + 40 = 129859; 40 is the largest step between GetStringEntry4374 and
        /// GetStringEntry4419.
        /// </summary>
        public static string GetStringEntry4389()
{
return Cache[4389] ?? flm(4389, 129819, 40);
}
        public static string GetStringEntry4390()
{
return Cache[4390] ?? flm(4390, 129859, 14);
}
        public static string GetStringEntry4391()
{
return Cache[4391] ?? flm(4391, 129873, 7);
}
        public static string GetStringEntry4392()
{
return Cache[4392] ?? flm(4392, 129880, 7);
}
        public static string GetStringEntry4393()
{
return Cache[4393] ?? flm(4393, 129887, 11);
}
        public static string GetStringEntry4394()
{
return Cache[4394] ?? flm(4394, 129898, 10);
}
        public static string GetStringEntry4395()
{
return Cache[4395] ?? flm(4395, 129908, 8);
}
        public static string GetStringEntry4396()
{
return Cache[4396] ?? flm(4396, 129916, 8);
}
        public static string GetStringEntry4397()
{
return Cache[4397] ?? flm(4397, 129924, 17);
}
        public static string GetStringEntry4398()
{
return Cache[4398] ?? flm(4398, 129941, 8);
}
        public static string GetStringEntry4399()
{
return Cache[4399] ?? flm(4399, 129949, 10);
}
        /// <summary>
        /// A third argument of 2, the smallest value any accessor passes: 129959 + 2 = 129961.
        /// </summary>
        public static string GetStringEntry4400()
{
return Cache[4400] ?? flm(4400, 129959, 2);
}
        /// <summary>
        /// Four short steps in a row, 2, 3, 3 and 4 from GetStringEntry4400 to GetStringEntry4403,
        /// carry the chain from 129959 to 129971.
        /// </summary>
        public static string GetStringEntry4401()
{
return Cache[4401] ?? flm(4401, 129961, 3);
}
        public static string GetStringEntry4402()
{
return Cache[4402] ?? flm(4402, 129964, 3);
}
        public static string GetStringEntry4403()
{
return Cache[4403] ?? flm(4403, 129967, 4);
}
        /// <summary>
        /// 129971 + 23 = 129994, the second argument of GetStringEntry4405.
        /// </summary>
        public static string GetStringEntry4404()
{
return Cache[4404] ?? flm(4404, 129971, 23);
}
        public static string GetStringEntry4405()
{
return Cache[4405] ?? flm(4405, 129994, 19);
}
        public static string GetStringEntry4406()
{
return Cache[4406] ?? flm(4406, 130013, 18);
}
        public static string GetStringEntry4407()
{
return Cache[4407] ?? flm(4407, 130031, 17);
}
        public static string GetStringEntry4408()
{
return Cache[4408] ?? flm(4408, 130048, 16);
}
        /// <summary>
        /// 130064 + 24 = 130088, the second argument of GetStringEntry4410.
        /// </summary>
        public static string GetStringEntry4409()
{
return Cache[4409] ?? flm(4409, 130064, 24);
}
        public static string GetStringEntry4410()
{
return Cache[4410] ?? flm(4410, 130088, 17);
}
        public static string GetStringEntry4411()
{
return Cache[4411] ?? flm(4411, 130105, 15);
}
        /// <summary>
        /// A step of 3, from 130120 to 130123, between steps of 15 and 17.
        /// </summary>
        public static string GetStringEntry4412()
{
return Cache[4412] ?? flm(4412, 130120, 3);
}
        public static string GetStringEntry4413()
{
return Cache[4413] ?? flm(4413, 130123, 17);
}
        public static string GetStringEntry4414()
{
return Cache[4414] ?? flm(4414, 130140, 23);
}
        public static string GetStringEntry4415()
{
return Cache[4415] ?? flm(4415, 130163, 20);
}
        public static string GetStringEntry4416()
{
return Cache[4416] ?? flm(4416, 130183, 16);
}
        public static string GetStringEntry4417()
{
return Cache[4417] ?? flm(4417, 130199, 6);
}
        public static string GetStringEntry4418()
{
return Cache[4418] ?? flm(4418, 130205, 5);
}
        public static string GetStringEntry4419()
{
return Cache[4419] ?? flm(4419, 130210, 16);
}
        /// <summary>
        /// 130226 + 57 = 130283; this is the only step above 40 between GetStringEntry4374 and
        /// GetStringEntry4470.
        /// </summary>
        public static string GetStringEntry4420()
{
return Cache[4420] ?? flm(4420, 130226, 57);
}
        public static string GetStringEntry4421()
{
return Cache[4421] ?? flm(4421, 130283, 7);
}
        public static string GetStringEntry4422()
{
return Cache[4422] ?? flm(4422, 130290, 6);
}
        public static string GetStringEntry4423()
{
return Cache[4423] ?? flm(4423, 130296, 10);
}
        /// <summary>
        /// 130306 + 21 = 130327, the largest step from GetStringEntry4421 through
        /// GetStringEntry4470.
        /// </summary>
        public static string GetStringEntry4424()
{
return Cache[4424] ?? flm(4424, 130306, 21);
}
        public static string GetStringEntry4425()
{
return Cache[4425] ?? flm(4425, 130327, 6);
}
        public static string GetStringEntry4426()
{
return Cache[4426] ?? flm(4426, 130333, 9);
}
        public static string GetStringEntry4427()
{
return Cache[4427] ?? flm(4427, 130342, 7);
}
        public static string GetStringEntry4428()
{
return Cache[4428] ?? flm(4428, 130349, 17);
}
        public static string GetStringEntry4429()
{
return Cache[4429] ?? flm(4429, 130366, 9);
}
        public static string GetStringEntry4430()
{
return Cache[4430] ?? flm(4430, 130375, 8);
}
        public static string GetStringEntry4431()
{
return Cache[4431] ?? flm(4431, 130383, 7);
}
        public static string GetStringEntry4432()
{
return Cache[4432] ?? flm(4432, 130390, 9);
}
        public static string GetStringEntry4433()
{
return Cache[4433] ?? flm(4433, 130399, 9);
}
        public static string GetStringEntry4434()
{
return Cache[4434] ?? flm(4434, 130408, 7);
}
        public static string GetStringEntry4435()
{
return Cache[4435] ?? flm(4435, 130415, 9);
}
        /// <summary>
        /// 130424 + 15 = 130439; from GetStringEntry4426 through GetStringEntry4470 no third
        /// argument exceeds 17.
        /// </summary>
        public static string GetStringEntry4436()
{
return Cache[4436] ?? flm(4436, 130424, 15);
}
        public static string GetStringEntry4437()
{
return Cache[4437] ?? flm(4437, 130439, 9);
}
        public static string GetStringEntry4438()
{
return Cache[4438] ?? flm(4438, 130448, 9);
}
        public static string GetStringEntry4439()
{
return Cache[4439] ?? flm(4439, 130457, 11);
}
        public static string GetStringEntry4440()
{
return Cache[4440] ?? flm(4440, 130468, 9);
}
        public static string GetStringEntry4441()
{
return Cache[4441] ?? flm(4441, 130477, 11);
}
        public static string GetStringEntry4442()
{
return Cache[4442] ?? flm(4442, 130488, 9);
}
        public static string GetStringEntry4443()
{
return Cache[4443] ?? flm(4443, 130497, 9);
}
        public static string GetStringEntry4444()
{
return Cache[4444] ?? flm(4444, 130506, 12);
}
        public static string GetStringEntry4445()
{
return Cache[4445] ?? flm(4445, 130518, 12);
}
        /// <summary>
        /// Starts a run of five equal steps of 9, GetStringEntry4446 to GetStringEntry4450, taking
        /// the chain from 130530 to 130575, which GetStringEntry4451 receives.
        /// </summary>
        public static string GetStringEntry4446()
{
return Cache[4446] ?? flm(4446, 130530, 9);
}
        public static string GetStringEntry4447()
{
return Cache[4447] ?? flm(4447, 130539, 9);
}
        public static string GetStringEntry4448()
{
return Cache[4448] ?? flm(4448, 130548, 9);
}
        public static string GetStringEntry4449()
{
return Cache[4449] ?? flm(4449, 130557, 9);
}
        public static string GetStringEntry4450()
{
return Cache[4450] ?? flm(4450, 130566, 9);
}
        public static string GetStringEntry4451()
{
return Cache[4451] ?? flm(4451, 130575, 8);
}
        public static string GetStringEntry4452()
{
return Cache[4452] ?? flm(4452, 130583, 9);
}
        public static string GetStringEntry4453()
{
return Cache[4453] ?? flm(4453, 130592, 9);
}
        public static string GetStringEntry4454()
{
return Cache[4454] ?? flm(4454, 130601, 9);
}
        public static string GetStringEntry4455()
{
return Cache[4455] ?? flm(4455, 130610, 11);
}
        /// <summary>
        /// 130621 + 9 = 130630; most steps between GetStringEntry4446 and GetStringEntry4468 equal
        /// 9.
        /// </summary>
        public static string GetStringEntry4456()
{
return Cache[4456] ?? flm(4456, 130621, 9);
}
        public static string GetStringEntry4457()
{
return Cache[4457] ?? flm(4457, 130630, 9);
}
        public static string GetStringEntry4458()
{
return Cache[4458] ?? flm(4458, 130639, 9);
}
        public static string GetStringEntry4459()
{
return Cache[4459] ?? flm(4459, 130648, 7);
}
        public static string GetStringEntry4460()
{
return Cache[4460] ?? flm(4460, 130655, 9);
}
        public static string GetStringEntry4461()
{
return Cache[4461] ?? flm(4461, 130664, 9);
}
        public static string GetStringEntry4462()
{
return Cache[4462] ?? flm(4462, 130673, 9);
}
        public static string GetStringEntry4463()
{
return Cache[4463] ?? flm(4463, 130682, 9);
}
        /// <summary>
        /// 130691 + 16 = 130707; the 16 interrupts a stretch where most neighbouring entries pass
        /// 9.
        /// </summary>
        public static string GetStringEntry4464()
{
return Cache[4464] ?? flm(4464, 130691, 16);
}
        public static string GetStringEntry4465()
{
return Cache[4465] ?? flm(4465, 130707, 9);
}
        public static string GetStringEntry4466()
{
return Cache[4466] ?? flm(4466, 130716, 13);
}
        public static string GetStringEntry4467()
{
return Cache[4467] ?? flm(4467, 130729, 9);
}
        public static string GetStringEntry4468()
{
return Cache[4468] ?? flm(4468, 130738, 9);
}
        public static string GetStringEntry4469()
{
return Cache[4469] ?? flm(4469, 130747, 7);
}
        /// <summary>
        /// 130754 + 5 = 130759, the second argument of GetStringEntry4471, after which three long
        /// steps follow.
        /// </summary>
        public static string GetStringEntry4470()
{
return Cache[4470] ?? flm(4470, 130754, 5);
}
        /// <summary>
        /// This entry through GetStringEntry4473 pass 72, 77 and 121, together 270, so the chain
        /// runs from 130759 to 131029.
        /// </summary>
        public static string GetStringEntry4471()
{
return Cache[4471] ?? flm(4471, 130759, 72);
}
        public static string GetStringEntry4472()
{
return Cache[4472] ?? flm(4472, 130831, 77);
}
        public static string GetStringEntry4473()
{
return Cache[4473] ?? flm(4473, 130908, 121);
}
        public static string GetStringEntry4474()
{
return Cache[4474] ?? flm(4474, 131029, 19);
}
        public static string GetStringEntry4475()
{
return Cache[4475] ?? flm(4475, 131048, 57);
}
        public static string GetStringEntry4476()
{
return Cache[4476] ?? flm(4476, 131105, 49);
}
        public static string GetStringEntry4477()
{
return Cache[4477] ?? flm(4477, 131154, 3);
}
        public static string GetStringEntry4478()
{
return Cache[4478] ?? flm(4478, 131157, 21);
}
        /// <summary>
        /// 131178 + 2 = 131180, the second argument of GetStringEntry4480; a step of 2 is the
        /// minimum used anywhere.
        /// </summary>
        public static string GetStringEntry4479()
{
return Cache[4479] ?? flm(4479, 131178, 2);
}
        public static string GetStringEntry4480()
{
return Cache[4480] ?? flm(4480, 131180, 9);
}
        public static string GetStringEntry4481()
{
return Cache[4481] ?? flm(4481, 131189, 6);
}
        public static string GetStringEntry4482()
{
return Cache[4482] ?? flm(4482, 131195, 4);
}
        public static string GetStringEntry4483()
{
return Cache[4483] ?? flm(4483, 131199, 7);
}
        public static string GetStringEntry4484()
{
return Cache[4484] ?? flm(4484, 131206, 4);
}
        public static string GetStringEntry4485()
{
return Cache[4485] ?? flm(4485, 131210, 5);
}
        /// <summary>
        /// 131215 + 24 = 131239, where GetStringEntry4487 starts.
        /// </summary>
        public static string GetStringEntry4486()
{
return Cache[4486] ?? flm(4486, 131215, 24);
}
        public static string GetStringEntry4487()
{
return Cache[4487] ?? flm(4487, 131239, 13);
}
        public static string GetStringEntry4488()
{
return Cache[4488] ?? flm(4488, 131252, 4);
}
        /// <summary>
        /// 131256 + 11 = 131267, where GetStringEntry4490 starts.
        /// </summary>
        public static string GetStringEntry4489()
{
return Cache[4489] ?? flm(4489, 131256, 11);
}
        public static string GetStringEntry4490()
{
return Cache[4490] ?? flm(4490, 131267, 10);
}
        public static string GetStringEntry4491()
{
return Cache[4491] ?? flm(4491, 131277, 4);
}
        public static string GetStringEntry4492()
{
return Cache[4492] ?? flm(4492, 131281, 4);
}
        /// <summary>
        /// 131285 + 6 = 131291, the second argument of GetStringEntry4494.
        /// </summary>
        public static string GetStringEntry4493()
{
return Cache[4493] ?? flm(4493, 131285, 6);
}
        public static string GetStringEntry4494()
{
return Cache[4494] ?? flm(4494, 131291, 7);
}
        public static string GetStringEntry4495()
{
return Cache[4495] ?? flm(4495, 131298, 7);
}
        /// <summary>
        /// 131305 + 45 = 131350, the start of GetStringEntry4497, which in turn ends at 131360
        /// where the next large entry begins.
        /// </summary>
        public static string GetStringEntry4496()
{
return Cache[4496] ?? flm(4496, 131305, 45);
}
        public static string GetStringEntry4497()
{
return Cache[4497] ?? flm(4497, 131350, 10);
}
        /// <summary>
        /// The second largest third argument: 131360 + 285 = 131645, the second argument of
        /// GetStringEntry4499.
        /// </summary>
        public static string GetStringEntry4498()
{
return Cache[4498] ?? flm(4498, 131360, 285);
}
        public static string GetStringEntry4499()
{
return Cache[4499] ?? flm(4499, 131645, 5);
}
        public static string GetStringEntry4500()
{
return Cache[4500] ?? flm(4500, 131650, 19);
}
        public static string GetStringEntry4501()
{
return Cache[4501] ?? flm(4501, 131669, 21);
}
        /// <summary>
        /// 131690 + 33 = 131723, the second argument of GetStringEntry4503.
        /// </summary>
        public static string GetStringEntry4502()
{
return Cache[4502] ?? flm(4502, 131690, 33);
}
        public static string GetStringEntry4503()
{
return Cache[4503] ?? flm(4503, 131723, 22);
}
        public static string GetStringEntry4504()
{
return Cache[4504] ?? flm(4504, 131745, 5);
}
        /// <summary>
        /// 131750 + 2 = 131752; every third argument in the file is at least 2, so each accessor's
        /// second argument is strictly greater than the one before it.
        /// </summary>
        public static string GetStringEntry4505()
{
return Cache[4505] ?? flm(4505, 131750, 2);
}
        public static string GetStringEntry4506()
{
return Cache[4506] ?? flm(4506, 131752, 15);
}
        public static string GetStringEntry4507()
{
return Cache[4507] ?? flm(4507, 131767, 15);
}
        public static string GetStringEntry4508()
{
return Cache[4508] ?? flm(4508, 131782, 3);
}
        /// <summary>
        /// 131785 + 35 = 131820, where GetStringEntry4510 starts with a step of 8.
        /// </summary>
        public static string GetStringEntry4509()
{
return Cache[4509] ?? flm(4509, 131785, 35);
}
        public static string GetStringEntry4510()
{
return Cache[4510] ?? flm(4510, 131820, 8);
}
        /// <summary>
        /// This entry through GetStringEntry4514 pass 137, 123, 131 and 113, a sum of 504, carrying
        /// the chain from 131828 to 132332.
        /// </summary>
        public static string GetStringEntry4511()
{
return Cache[4511] ?? flm(4511, 131828, 137);
}
        public static string GetStringEntry4512()
{
return Cache[4512] ?? flm(4512, 131965, 123);
}
        public static string GetStringEntry4513()
{
return Cache[4513] ?? flm(4513, 132088, 131);
}
        public static string GetStringEntry4514()
{
return Cache[4514] ?? flm(4514, 132219, 113);
}
        public static string GetStringEntry4515()
{
return Cache[4515] ?? flm(4515, 132332, 6);
}
        public static string GetStringEntry4516()
{
return Cache[4516] ?? flm(4516, 132338, 20);
}
        /// <summary>
        /// 132358 + 2 = 132360, the second argument of GetStringEntry4518.
        /// </summary>
        public static string GetStringEntry4517()
{
return Cache[4517] ?? flm(4517, 132358, 2);
}
        public static string GetStringEntry4518()
{
return Cache[4518] ?? flm(4518, 132360, 19);
}
        public static string GetStringEntry4519()
{
return Cache[4519] ?? flm(4519, 132379, 3);
}
        /// <summary>
        /// 132382 + 53 = 132435, where GetStringEntry4521 begins.
        /// </summary>
        public static string GetStringEntry4520()
{
return Cache[4520] ?? flm(4520, 132382, 53);
}
        public static string GetStringEntry4521()
{
return Cache[4521] ?? flm(4521, 132435, 8);
}
        public static string GetStringEntry4522()
{
return Cache[4522] ?? flm(4522, 132443, 15);
}
        public static string GetStringEntry4523()
{
return Cache[4523] ?? flm(4523, 132458, 9);
}
        public static string GetStringEntry4524()
{
return Cache[4524] ?? flm(4524, 132467, 4);
}
        public static string GetStringEntry4525()
{
return Cache[4525] ?? flm(4525, 132471, 6);
}
        public static string GetStringEntry4526()
{
return Cache[4526] ?? flm(4526, 132477, 4);
}
        /// <summary>
        /// 132481 + 24 = 132505, where GetStringEntry4528 starts with a step of 3.
        /// </summary>
        public static string GetStringEntry4527()
{
return Cache[4527] ?? flm(4527, 132481, 24);
}
        public static string GetStringEntry4528()
{
return Cache[4528] ?? flm(4528, 132505, 3);
}
        /// <summary>
        /// Three steps of 2 in a row, this entry through GetStringEntry4531, advance the chain from
        /// 132508 to 132514.
        /// </summary>
        public static string GetStringEntry4529()
{
return Cache[4529] ?? flm(4529, 132508, 2);
}
        public static string GetStringEntry4530()
{
return Cache[4530] ?? flm(4530, 132510, 2);
}
        public static string GetStringEntry4531()
{
return Cache[4531] ?? flm(4531, 132512, 2);
}
        public static string GetStringEntry4532()
{
return Cache[4532] ?? flm(4532, 132514, 11);
}
        /// <summary>
        /// This entry through GetStringEntry4538 pass 124, 95, 76, 105, 91 and 34, which sum to 525
        /// and take the chain from 132525 to 133050.
        /// </summary>
        public static string GetStringEntry4533()
{
return Cache[4533] ?? flm(4533, 132525, 124);
}
        public static string GetStringEntry4534()
{
return Cache[4534] ?? flm(4534, 132649, 95);
}
        public static string GetStringEntry4535()
{
return Cache[4535] ?? flm(4535, 132744, 76);
}
        public static string GetStringEntry4536()
{
return Cache[4536] ?? flm(4536, 132820, 105);
}
        public static string GetStringEntry4537()
{
return Cache[4537] ?? flm(4537, 132925, 91);
}
        public static string GetStringEntry4538()
{
return Cache[4538] ?? flm(4538, 133016, 34);
}
        /// <summary>
        /// 133050 + 11 = 133061, continuing right where the run of long steps ended.
        /// </summary>
        public static string GetStringEntry4539()
{
return Cache[4539] ?? flm(4539, 133050, 11);
}
        public static string GetStringEntry4540()
{
return Cache[4540] ?? flm(4540, 133061, 10);
}
        public static string GetStringEntry4541()
{
return Cache[4541] ?? flm(4541, 133071, 8);
}
        public static string GetStringEntry4542()
{
return Cache[4542] ?? flm(4542, 133079, 10);
}
        public static string GetStringEntry4543()
{
return Cache[4543] ?? flm(4543, 133089, 4);
}
        public static string GetStringEntry4544()
{
return Cache[4544] ?? flm(4544, 133093, 6);
}
        /// <summary>
        /// 133099 + 15 = 133114, the second argument of GetStringEntry4546.
        /// </summary>
        public static string GetStringEntry4545()
{
return Cache[4545] ?? flm(4545, 133099, 15);
}
        public static string GetStringEntry4546()
{
return Cache[4546] ?? flm(4546, 133114, 16);
}
        /// <summary>
        /// This entry through GetStringEntry4551 pass 64, 52, 17, 20 and 50, summing to 203, so the
        /// chain moves from 133130 to 133333.
        /// </summary>
        public static string GetStringEntry4547()
{
return Cache[4547] ?? flm(4547, 133130, 64);
}
        public static string GetStringEntry4548()
{
return Cache[4548] ?? flm(4548, 133194, 52);
}
        public static string GetStringEntry4549()
{
return Cache[4549] ?? flm(4549, 133246, 17);
}
        public static string GetStringEntry4550()
{
return Cache[4550] ?? flm(4550, 133263, 20);
}
        public static string GetStringEntry4551()
{
return Cache[4551] ?? flm(4551, 133283, 50);
}
        public static string GetStringEntry4552()
{
return Cache[4552] ?? flm(4552, 133333, 4);
}
        public static string GetStringEntry4553()
{
return Cache[4553] ?? flm(4553, 133337, 6);
}
        public static string GetStringEntry4554()
{
return Cache[4554] ?? flm(4554, 133343, 8);
}
        /// <summary>
        /// 133351 + 2 = 133353, the second argument of GetStringEntry4556.
        /// </summary>
        public static string GetStringEntry4555()
{
return Cache[4555] ?? flm(4555, 133351, 2);
}
        public static string GetStringEntry4556()
{
return Cache[4556] ?? flm(4556, 133353, 15);
}
        public static string GetStringEntry4557()
{
return Cache[4557] ?? flm(4557, 133368, 8);
}
        public static string GetStringEntry4558()
{
return Cache[4558] ?? flm(4558, 133376, 7);
}
        /// <summary>
        /// This entry through GetStringEntry4562 each pass 9, so the last four steps cover 36, from
        /// 133383 to 133419.
        /// </summary>
        public static string GetStringEntry4559()
{
return Cache[4559] ?? flm(4559, 133383, 9);
}
        public static string GetStringEntry4560()
{
return Cache[4560] ?? flm(4560, 133392, 9);
}
        public static string GetStringEntry4561()
{
return Cache[4561] ?? flm(4561, 133401, 9);
}
        /// <summary>
        /// Last accessor: 133410 + 9 = 133419 closes the chain, and 133419 minus 125010 = 8409
        /// equals the sum of all 281 third arguments.
        /// </summary>
        public static string GetStringEntry4562()
{
return Cache[4562] ?? flm(4562, 133410, 9);
}
}
}
