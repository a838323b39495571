// Stand-in for the game's wall shader include.
void triplanar_damage(float sampleResult, inout int noCutaway) {
	noCutaway |= int(sampleResult < 0.10);
}
