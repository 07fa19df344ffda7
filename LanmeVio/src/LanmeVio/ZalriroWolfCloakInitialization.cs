/*
 * Checks that a cloak mesh's triangles, UVs and bone influences match the fixed tables in
 * ZalriroWolfCloakContract bit for bit, and builds a MagicaCloth mesh-cloth initialization record
 * from the cloak's bind pose rather than its current animated pose. Create first rejects any setup
 * other than one MeshCloth driving exactly the given 84-vertex renderer on the same transform. It
 * then rebuilds each bone's rest world matrix from the bindposes and overwrites the transform data
 * that RenderSetupData captured with those rest values. Finally it serializes the record and runs
 * Magica's own validation before returning it. The validators and Create share no state, and each
 * Create call builds its dictionaries afresh.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using MagicaCloth2;
using UnityEngine;
using Unity.Mathematics;

namespace LanmeVio {
    /// <summary>
    /// Holds the reference geometry as private flat arrays: three vertex indices per triangle, a U
    /// and a V per vertex, and four influence slots per vertex in SourceIndices and SourceWeights,
    /// where each index points into SourceNames and unused slots carry weight 0.
    /// </summary>
    public static class ZalriroWolfCloakContract {
        public const string SourceSha256 =
            "E346CF43D1001A42EDE53B49A06943D17E246D28CD24AF7953F5F22D33D9B1BB";
        /// <summary>
        /// Throws unless the index list has the reference length and each triangle, taken in list
        /// order, uses the same three vertices. Both triples are sorted before comparing, so
        /// rotated or reversed winding passes: reference 0,1,2 accepts 2,0,1 or 1,0,2, but moving a
        /// triangle to another position in the list fails.
        /// </summary>
        public static void ValidateTriangleIdentity(int[] triangles) {
            if (triangles == null || triangles.Length != SourceTriangles.Length)
                throw new InvalidOperationException("Drape source triangle count changed");
            for (int i=0;i<triangles.Length;i+=3) {
                int[] expected=new int[]{SourceTriangles[i],SourceTriangles[i+1],SourceTriangles[i+2]};
                int[] actual=new int[]{triangles[i],triangles[i+1],triangles[i+2]};
                Array.Sort(expected); Array.Sort(actual);
                for (int j=0;j<3;j++) if (expected[j]!=actual[j])
                    throw new InvalidOperationException("Drape source vertex/triangle identity changed at triangle "+(i/3));
            }
        }
        /// <summary>
        /// Compares every float by its raw bit pattern rather than with ==, so 0f and -0f count as
        /// different and any rounding change fails. The reported vertex is i/2 because each vertex
        /// holds a U and a V, so index 5 is vertex 2's V.
        /// </summary>
        public static void ValidateUv(float[] uv) {
            if (uv == null || uv.Length != SourceUv.Length)
                throw new InvalidOperationException("Drape source UV count changed");
            for (int i=0;i<uv.Length;i++)
                if (Bits(uv[i]) != Bits(SourceUv[i]))
                    throw new InvalidOperationException("Drape source UV bytes changed at vertex "+(i/2));
        }
        /// <summary>
        /// Checks a packed influence list against the reference: counts gives how many entries each
        /// of the 84 vertices owns, and indices and weights hold those entries back to back, with
        /// indices pointing into palette. Bones are matched by name, not by palette position, so a
        /// reordered palette passes as long as it holds exactly the reference names.
        /// </summary>
        public static void ValidateInfluences(string[] palette, byte[] counts,
            int[] indices, float[] weights) {
            if (palette == null || counts == null || counts.Length != 84 ||
                indices == null || weights == null || indices.Length != weights.Length)
                throw new InvalidOperationException("Drape influence array identity/count changed");
            // Ordinal comparison makes the name checks case-sensitive; an empty or repeated name
            // fails at once, before the size check below.
            HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in palette)
                if (string.IsNullOrEmpty(name) || !seen.Add(name))
                    throw new InvalidOperationException("Drape has missing/duplicate bone identity");
            // With duplicates already rejected, equal size plus the containment loop below means
            // the palette holds exactly the reference names, in any order.
            if (palette.Length != SourceNames.Length || seen.Count != SourceNames.Length)
                throw new InvalidOperationException("Drape Native53 palette incomplete");
            foreach (string name in SourceNames) if (!seen.Contains(name))
                throw new InvalidOperationException("Drape source bone absent: "+name);
            // cursor walks the packed arrays across all vertices: each vertex's entries start
            // where the previous vertex's ended, so counts of 3 then 4 put vertex 1's entries at
            // positions 3 to 6.
            int cursor=0;
            for (int vertex=0;vertex<84;vertex++) {
                if (counts[vertex]>4) throw new InvalidOperationException("Drape has unsupported >4 influence format");
                Dictionary<string,int> actual=new Dictionary<string,int>(StringComparer.Ordinal);
                for (int slot=0;slot<counts[vertex];slot++,cursor++) {
                    // The cursor bound is tested first so that counts summing past the array
                    // length throw here instead of indexing out of range; negative, NaN and
                    // infinite weights fail, while zero is allowed.
                    if (cursor>=indices.Length || indices[cursor]<0 || indices[cursor]>=palette.Length ||
                        float.IsNaN(weights[cursor]) || float.IsInfinity(weights[cursor]) || weights[cursor]<0f)
                        throw new InvalidOperationException("Drape has invalid raw bone influence");
                    // Zero-weight entries are skipped entirely, so a vertex may list padding slots
                    // that play no part in the match.
                    if (weights[cursor]==0f) continue;
                    string name=palette[indices[cursor]];
                    // Two positive entries naming the same bone fail rather than being summed.
                    if (actual.ContainsKey(name)) throw new InvalidOperationException("Drape duplicate positive influence");
                    actual.Add(name,Bits(weights[cursor]));
                }
                // Reference slots with weight 0 are not required. Vertex 1's reference slots are
                // LeftArm 0.9442019, LeftShoulder 0.043258853, Spine2 0.012539236 and Hips 0, so
                // expected ends at 3 and the input must carry those three positive weights on
                // those names with identical bits.
                int expected=0;
                for (int slot=0;slot<4;slot++) {
                    int source=vertex*4+slot;
                    if (SourceWeights[source]==0f) continue;
                    expected++;
                    int weight;
                    if (!actual.TryGetValue(SourceNames[SourceIndices[source]],out weight) ||
                        weight!=Bits(SourceWeights[source]))
                        throw new InvalidOperationException("Drape source raw influence changed at vertex "+vertex);
                }
                // Every reference bone was already found in actual, so equal counts means the
                // input has no extra positive bone on this vertex.
                if (actual.Count!=expected) throw new InvalidOperationException("Drape positive influence support changed at vertex "+vertex);
            }
            // The 84 counts must consume every packed entry; leftovers mean counts and the arrays
            // disagree.
            if (cursor!=indices.Length) throw new InvalidOperationException("Drape trailing unsynchronized raw influences");
        }
        /// <summary>
        /// Reinterprets the float's four bytes as an int so comparisons are exact bit equality;
        /// these ints are also what the influence dictionary stores.
        /// </summary>
        private static int Bits(float value) { return BitConverter.ToInt32(BitConverter.GetBytes(value),0); }
        public static readonly int[] CollarPins=new int[] { 0,6,10,11,14 };
        private static readonly int[] SourceTriangles=new int[] {0,1,2,0,3,1,3,4,1,0,5,3,0,6,5,3,7,4,7,8,4,6,9,5,6,10,9,11,9,10,3,5,12,3,12,7,11,13,9,14,13,11,5,9,15,5,15,12,13,15,9,12,15,16,7,12,17,12,16,17,7,18,8,7,17,18,13,19,15,19,16,15,14,20,13,20,19,13,8,18,21,8,21,22,21,23,22,18,17,24,18,24,21,16,24,17,21,25,23,24,25,21,25,26,23,14,27,20,14,28,27,20,27,29,20,29,30,20,30,19,30,29,31,30,32,19,19,32,16,30,31,33,30,33,32,16,32,34,33,34,32,31,35,33,33,35,34,31,36,35,37,35,36,37,38,35,34,35,38,39,38,37,16,34,40,16,40,24,39,41,38,42,41,39,34,38,43,40,34,43,43,38,41,40,44,24,24,44,25,40,43,45,40,45,44,43,41,46,45,43,46,42,47,41,46,41,47,48,47,42,48,42,49,50,48,49,50,49,51,50,51,52,50,52,53,53,54,50,50,54,55,50,55,56,48,50,56,56,55,57,46,47,58,58,47,48,48,56,59,58,48,59,56,57,60,59,56,60,60,57,61,61,62,60,63,46,58,45,46,63,64,58,59,63,58,64,62,65,60,65,62,66,59,60,67,64,59,67,67,60,65,45,63,68,45,68,44,65,66,69,69,66,70,67,65,71,71,64,67,71,65,69,63,64,72,71,72,64,63,72,68,44,68,73,73,25,44,69,70,74,74,70,75,74,75,76,71,69,77,72,71,77,77,69,74,68,72,78,68,78,73,72,77,78,73,79,25,78,79,73,25,79,26,79,80,26,81,74,76,77,74,81,81,76,82,78,83,79,79,83,80,77,83,78,77,81,83,82,80,83,82,83,81};
        private static readonly float[] SourceUv=new float[] {0.4012236f,0.72754645f,0.44866422f,0.6560018f,0.43697107f,0.68750036f,0.39414394f,0.6603186f,0.4493159f,0.588473f,0.34234238f,0.6605824f,0.34871358f,0.7591901f,0.39491442f,0.5905899f,0.45564115f,0.51629764f,0.29609942f,0.6581054f,0.28640813f,0.7493177f,0.24047714f,0.73146707f,0.34899396f,0.5892888f,0.24427336f,0.65677345f,0.19703254f,0.7168268f,0.29883724f,0.5850841f,0.30140018f,0.5092983f,0.35034317f,0.5154181f,0.39770618f,0.5179976f,0.25556016f,0.5846425f,0.20162249f,0.65481186f,0.4055537f,0.44948244f,0.46173918f,0.4512626f,0.469365f,0.36798f,0.35695618f,0.44592398f,0.41141564f,0.36721587f,0.4748975f,0.30506712f,0.1464414f,0.65847373f,0.14586055f,0.69145423f,0.14555219f,0.57770663f,0.19788447f,0.5822852f,0.14070225f,0.5052854f,0.25862882f,0.509171f,0.19564924f,0.5078675f,0.2599192f,0.4422757f,0.19531783f,0.44197863f,0.131295f,0.44063318f,0.12766132f,0.35896617f,0.18843925f,0.360794f,0.122268885f,0.30957854f,0.30384898f,0.4419369f,0.1839816f,0.30844432f,0.11144444f,0.26087064f,0.2520355f,0.36277175f,0.3612432f,0.36571485f,0.30611908f,0.36446273f,0.24659872f,0.30764383f,0.17954916f,0.25701267f,0.1729185f,0.18152823f,0.094432026f,0.18469663f,0.16741818f,0.11982079f,0.08597338f,0.13203515f,0.0810405f,0.07844834f,0.10831669f,0.05934678f,0.16256657f,0.058132127f,0.22332507f,0.07546349f,0.22848722f,0.12647976f,0.25987133f,0.07508789f,0.24129444f,0.25413358f,0.23365021f,0.17764287f,0.27878487f,0.1264023f,0.3027867f,0.07991813f,0.34116662f,0.101404116f,0.30653542f,0.3066982f,0.30276856f,0.25091982f,0.34831643f,0.137524f,0.40719488f,0.07865141f,0.29769635f,0.17788227f,0.36109126f,0.3053462f,0.40778515f,0.12575297f,0.4810021f,0.075213864f,0.35550225f,0.17371087f,0.35937744f,0.24733151f,0.38476562f,0.3048082f,0.4651701f,0.12380065f,0.51962066f,0.09662123f,0.51058894f,0.13376601f,0.4082859f,0.17292507f,0.3966516f,0.2448395f,0.418958f,0.30400556f,0.48830265f,0.23859628f,0.44939134f,0.17242418f,0.5016027f,0.17091586f,0.42938137f,0.24265261f};
        private static readonly string[] SourceNames=new string[] {"Hips","Spine","Spine1","Spine2","Neck","Head","Jaw","LeftShoulder","LeftArm","LeftForeArm","LeftHand","LeftHandThumb1","LeftHandThumb2","LeftHandThumb3","LeftHandIndex1","LeftHandIndex2","LeftHandIndex3","LeftHandMiddle1","LeftHandMiddle2","LeftHandMiddle3","LeftHandRing1","LeftHandRing2","LeftHandRing3","LeftHandPinky1","LeftHandPinky2","LeftHandPinky3","RightShoulder","RightArm","RightForeArm","RightHand","RightHandThumb1","RightHandThumb2","RightHandThumb3","RightHandIndex1","RightHandIndex2","RightHandIndex3","RightHandMiddle1","RightHandMiddle2","RightHandMiddle3","RightHandRing1","RightHandRing2","RightHandRing3","RightHandPinky1","RightHandPinky2","RightHandPinky3","LeftUpLeg","LeftLeg","LeftFoot","LeftToeBase","RightUpLeg","RightLeg","RightFoot","RightToeBase"};
        private static readonly int[] SourceIndices=new int[] {7,8,3,4,8,7,3,0,8,7,3,0,8,3,7,2,8,45,9,2,3,8,2,7,7,3,4,8,8,2,45,1,45,9,8,1,3,26,2,8,3,4,26,7,26,3,27,4,2,8,3,1,26,27,3,2,26,27,3,4,2,1,3,27,1,49,2,45,1,45,2,8,45,8,1,9,2,27,1,26,27,26,3,2,45,1,8,49,45,9,8,46,45,46,49,9,45,49,1,0,45,46,49,0,45,46,49,0,27,26,0,0,27,26,0,0,27,28,49,2,27,2,49,26,28,49,27,1,1,49,2,27,49,27,28,1,49,1,0,45,49,28,27,1,49,28,27,31,49,28,31,50,49,28,50,31,49,50,32,28,49,0,45,1,49,50,28,0,49,50,32,28,49,45,0,0,45,49,46,0,49,45,0,46,49,50,45,46,49,50,0,0,50,49,46,0,50,49,0,0,50,49,46,0,50,49,51,46,50,49,51,46,50,49,51,46,50,49,46,51,50,46,49,0,50,49,46,0,50,46,49,0,49,50,46,0,50,49,46,0,50,46,49,0,50,46,49,0,46,50,0,0,49,45,46,50,49,46,50,45,46,50,49,0,46,50,0,0,50,46,49,0,45,49,46,0,46,50,45,0,46,45,50,0,46,50,49,45,46,49,45,50,45,46,49,0,46,45,50,0,46,45,50,0,46,45,50,0,46,45,50,0,46,45,49,50,45,46,49,0,46,45,49,0,46,45,50,0,46,45,50,0,46,45,49,0};
        private static readonly float[] SourceWeights=new float[] {0.55804175f,0.35109493f,0.081229925f,0.009633331f,0.9442019f,0.043258853f,0.012539236f,0f,0.8547887f,0.14144164f,0.0037696476f,0f,0.7388259f,0.12781382f,0.1023045f,0.031055829f,0.81356597f,0.082821794f,0.06306706f,0.040545173f,0.569709f,0.24016117f,0.09630221f,0.09382768f,0.600377f,0.15124604f,0.12486438f,0.123512544f,0.66228664f,0.16737273f,0.10899731f,0.061343286f,0.33890253f,0.33811495f,0.25415373f,0.06882881f,0.6418751f,0.15187778f,0.1156853f,0.090561904f,0.36842698f,0.31448933f,0.19084613f,0.12623753f,0.63544387f,0.14151216f,0.12170582f,0.101338185f,0.5094934f,0.25985438f,0.12219835f,0.10845383f,0.45266402f,0.2663618f,0.18540972f,0.0955644f,0.6500541f,0.30095375f,0.043329988f,0.005662174f,0.6399656f,0.13533199f,0.13027209f,0.09443032f,0.60597926f,0.13965534f,0.12772638f,0.12663902f,0.50755423f,0.27126327f,0.12016963f,0.101012856f,0.5111548f,0.20122634f,0.18069229f,0.10692656f,0.5471474f,0.24362513f,0.11865379f,0.090573624f,0.69499016f,0.21580392f,0.058534186f,0.030671703f,0.8323883f,0.061451774f,0.058375467f,0.047784533f,0.7473227f,0.11546666f,0.09595963f,0.041250985f,0.78918463f,0.14977613f,0.04951997f,0.0115192775f,0.69504166f,0.1171347f,0.10376015f,0.08406353f,0.83849245f,0.085626535f,0.07588099f,0f,0.6164351f,0.34327102f,0.040293887f,0f,0.91535383f,0.08464615f,0f,0f,0.78297335f,0.21702667f,0f,0f,0.8333078f,0.08605283f,0.061131097f,0.019508278f,0.7219565f,0.13065164f,0.09420681f,0.05318503f,0.4918095f,0.2430466f,0.21961625f,0.045527663f,0.5409165f,0.25106177f,0.11729085f,0.09073085f,0.48152423f,0.20252053f,0.17376211f,0.14219314f,0.6918224f,0.11763484f,0.10001769f,0.09052505f,0.7533153f,0.13312776f,0.05851109f,0.05504583f,0.4633279f,0.43457f,0.08187061f,0.020231456f,0.62568074f,0.14481166f,0.13058011f,0.098927505f,0.87430876f,0.061595887f,0.048026316f,0.016069036f,0.6507193f,0.19782227f,0.077500395f,0.0739581f,0.32463655f,0.30812162f,0.23826182f,0.12898003f,0.8695524f,0.119134024f,0.011313565f,0f,0.6021572f,0.34950492f,0.025145747f,0.023192143f,0.9174232f,0.082576774f,0f,0f,0.73945135f,0.20206891f,0.058479775f,0f,0.67024225f,0.26033568f,0.053632975f,0.015789116f,0.87607825f,0.06428681f,0.053912446f,0.005722477f,0.74561155f,0.25438845f,0f,0f,0.75611955f,0.23937589f,0.004504519f,0f,0.69194144f,0.30805853f,0f,0f,0.86349005f,0.121860996f,0.014648987f,0f,0.78198314f,0.21011293f,0.005475506f,0.0024284944f,0.7870727f,0.15819058f,0.04565448f,0.009082241f,0.7923056f,0.13476329f,0.059765708f,0.013165403f,0.8580444f,0.1025361f,0.023535272f,0.01588426f,0.87985617f,0.06901102f,0.051132817f,0f,0.8699921f,0.0681322f,0.06187575f,0f,0.8388264f,0.14366469f,0.017508864f,0f,0.7753386f,0.17799337f,0.046668008f,0f,0.7761119f,0.16508642f,0.058801673f,0f,0.7665245f,0.1879551f,0.045520388f,0f,0.64994115f,0.34424922f,0.005809628f,0f,0.66126597f,0.33873406f,0f,0f,0.67100877f,0.19814676f,0.08823696f,0.04260749f,0.59826154f,0.18718113f,0.14110631f,0.07345103f,0.763882f,0.22738822f,0.008729755f,0f,0.90860707f,0.09139295f,0f,0f,0.63385177f,0.2319394f,0.1342089f,0f,0.6127068f,0.20705146f,0.18024181f,0f,0.9221714f,0.0723286f,0.0055000046f,0f,0.90017754f,0.05140006f,0.048422433f,0f,0.7714398f,0.16287747f,0.047542162f,0.018140541f,0.63411486f,0.16236557f,0.14815949f,0.0553601f,0.66718817f,0.20978507f,0.123026796f,0f,0.9054077f,0.057617035f,0.036975194f,0f,0.89637583f,0.069548376f,0.034075763f,0f,0.88703287f,0.08757229f,0.025394822f,0f,0.8849618f,0.057813335f,0.057224885f,0f,0.7243263f,0.18836781f,0.0765121f,0.01079381f,0.6763741f,0.25843814f,0.06518779f,0f,0.7237579f,0.26238072f,0.013861392f,0f,0.88649493f,0.08959057f,0.02391452f,0f,0.8601542f,0.12432083f,0.015524984f,0f,0.7385836f,0.22371785f,0.037698545f,0f};
    }

    public static class ZalriroWolfCloakInitialization {
        /// <summary>
        /// Builds the initialization from rest data and returns it only after Magica's own checks
        /// accept it. Every rejection is an InvalidOperationException, so callers never receive a
        /// partly built record.
        /// </summary>
        public static ClothInitSerializeData Create(MagicaCloth cloth,
            SkinnedMeshRenderer drape) {
            if (!cloth || !drape || cloth.transform != drape.transform ||
                cloth.SerializeData.clothType != ClothProcess.ClothType.MeshCloth ||
                cloth.SerializeData.sourceRenderers.Count != 1 ||
                cloth.SerializeData.sourceRenderers[0] != drape)
                throw new InvalidOperationException(
                    "Exact single owned cloak renderer required for rest initialization");
            Mesh mesh = drape.sharedMesh;
            Transform[] palette = drape.bones;
            Matrix4x4[] bindposes = mesh ? mesh.bindposes : null;
            // Bindpose i is used to recover bone i's rest pose, so the two arrays must pair one to
            // one. Custom skinning and the normal-alignment adjustment transform must both be off
            // or empty.
            if (!mesh || !mesh.isReadable || mesh.vertexCount != 84 ||
                bindposes == null || bindposes.Length != palette.Length ||
                !drape.rootBone ||
                cloth.SerializeData.customSkinningSetting.enable ||
                cloth.SerializeData.customSkinningSetting.skinningBones.Count != 0 ||
                cloth.SerializeData.normalAlignmentSetting.adjustmentTransform)
                throw new InvalidOperationException(
                    "Complete immutable source84 cloak palette required");
            // The renderer's current world matrix anchors every recovered rest pose, so bones are
            // placed where the bind pose puts them relative to the renderer as it stands now, not
            // where animation currently has them.
            Matrix4x4 renderer = drape.transform.localToWorldMatrix;
            Finite(renderer, "renderer world matrix");
            Dictionary<Transform,Matrix4x4> rest=new Dictionary<Transform,Matrix4x4>();
            for (int i=0;i<palette.Length;i++) {
                // Null and repeated bones are rejected because each bone keys exactly one rest
                // matrix.
                if (!palette[i] || rest.ContainsKey(palette[i]))
                    throw new InvalidOperationException("Null/duplicate cloak palette transform");
                Finite(bindposes[i],"bindpose "+i);
                // Written as !(abs > 0) so that a NaN determinant also fails; a zero determinant
                // would leave the inverse below meaningless.
                if (!(Math.Abs(bindposes[i].determinant)>0f))
                    throw new InvalidOperationException("Singular cloak bindpose "+i);
                // A bindpose maps renderer-local space into bone-local space at bind time, so
                // renderer times its inverse gives the bone's bind-time world matrix. With an
                // identity renderer and a bindpose translating by (0,-1,0), the bone's rest
                // position is (0,1,0).
                Matrix4x4 world=renderer*bindposes[i].inverse;
                Finite(world,"recovered rest matrix "+i);
                rest.Add(palette[i],world);
            }
            // The root bone must be a palette bone so that its rest pose is known.
            if (!rest.ContainsKey(drape.rootBone))
                throw new InvalidOperationException("Cloak root bone absent from immutable bindpose palette");
            // The loop below gives the renderer its live matrix, so it must not also be a bone
            // with a recovered rest matrix.
            if (rest.ContainsKey(drape.transform))
                throw new InvalidOperationException("Renderer frame must be independent of the animated palette");
            // Memoizes RestRotation results for this call so shared ancestors are composed only
            // once.
            Dictionary<Transform,Quaternion> rotations=new Dictionary<Transform,Quaternion>();
            ClothInitSerializeData initialization=new ClothInitSerializeData();
            // The setup is built from the renderer with a null first argument and disposed when
            // the using block ends, after Serialize has consumed it. Its captured counts must
            // agree with the checks made above.
            using (RenderSetupData setup=new RenderSetupData(null,drape)) {
                if (setup.skinBoneCount!=palette.Length || setup.vertexCount!=84 ||
                    !setup.hasBoneWeight)
                    throw new InvalidOperationException("Unexpected Magica cloak initialization palette");
                // Replaces, index by index, the live transform values the setup captured with rest
                // values, so Serialize sees the bind pose; any transform that is neither the
                // renderer nor a palette bone aborts the call.
                for (int i=0;i<setup.transformList.Count;i++) {
                    Transform transform=setup.transformList[i];
                    Matrix4x4 worldMatrix;
                    if (transform==drape.transform)
                        worldMatrix=renderer;
                    else if (!rest.TryGetValue(transform,out worldMatrix))
                        throw new InvalidOperationException(
                            "Initialization transform is not an owned renderer or source bone");
                    // local = parent⁻¹ × world, where the parent is taken at rest if it is a
                    // palette bone, live otherwise, and identity for a root transform.
                    Matrix4x4 parent=ParentWorld(transform,rest);
                    Matrix4x4 localMatrix=parent.inverse*worldMatrix;
                    Finite(localMatrix,"rest local matrix "+transform.name);
                    // Bone world rotations come from RestRotation's chain of local rotations
                    // rather than worldMatrix.rotation; the renderer keeps its live world and
                    // local rotations.
                    Quaternion worldRotation=transform==drape.transform
                        ? transform.rotation
                        : RestRotation(transform,rest,rotations);
                    Quaternion localRotation=transform==drape.transform
                        ? transform.localRotation
                        : localMatrix.rotation;
                    // Every axis of the recovered scale must be greater than zero, which rejects
                    // zero, negative and NaN components.
                    Vector3 scale=worldMatrix.lossyScale;
                    if (!(scale.x>0f && scale.y>0f && scale.z>0f))
                        throw new InvalidOperationException("Nonpositive recovered cloak rest scale");
                    // Translation is read from the fourth column; V drops its w component.
                    setup.transformPositions[i]=V(worldMatrix.GetColumn(3));
                    setup.transformRotations[i]=Q(worldRotation);
                    setup.transformLocalPositions[i]=V(localMatrix.GetColumn(3));
                    setup.transformLocalRotations[i]=Q(localRotation);
                    setup.transformScales[i]=scale;
                }
                // Both TransformRecord arguments are the cloth's own transform, and a false return
                // from Serialize is treated as failure.
                if (!initialization.Serialize(cloth.SerializeData,
                    new TransformRecord(cloth.transform,true),
                    new TransformRecord(cloth.transform,true),
                    new List<RenderSetupData> { setup }))
                    throw new InvalidOperationException("Magica cloak rest serialization rejected");
            }
            // Index 0 is the record built from the single setup passed above.
            RenderSetupSerializeData prepared=
                initialization.clothSetupDataList[0];
            // All three must hold: the record has data, the prepared mesh data matches this
            // renderer, and the whole record validates against the cloth's process.
            if (!initialization.HasData() ||
                !prepared.DataValidateMeshCloth(drape) ||
                !initialization.DataValidate(cloth.Process).IsSuccess())
                throw new InvalidOperationException(
                    "Recovered cloak rest initialization failed Magica identity guards");
            return initialization;
        }
        /// <summary>
        /// Returns the parent's rest matrix when the parent is a palette bone, otherwise its live
        /// localToWorldMatrix, or identity for a transform with no parent.
        /// </summary>
        private static Matrix4x4 ParentWorld(Transform t,Dictionary<Transform,Matrix4x4> rest) {
            if (!t.parent) return Matrix4x4.identity;
            Matrix4x4 m;
            return rest.TryGetValue(t.parent,out m) ? m : t.parent.localToWorldMatrix;
        }
        /// <summary>
        /// Composes a bone's rest world rotation from the top down. If the parent is also a palette
        /// bone it recurses for the parent's rest rotation, otherwise it uses the parent's live
        /// rotation or identity, then multiplies by the rotation of the rest local matrix. Each
        /// result is cached in rotations, so recursion depth stays within the hierarchy depth and
        /// repeat calls are lookups. rest[t] throws for a non-palette transform; Create calls this
        /// only for palette bones.
        /// </summary>
        private static Quaternion RestRotation(Transform t,Dictionary<Transform,Matrix4x4> rest,
            Dictionary<Transform,Quaternion> rotations) {
            Quaternion cached;
            if (rotations.TryGetValue(t,out cached)) return cached;
            Quaternion parent=t.parent && rest.ContainsKey(t.parent)
                ? RestRotation(t.parent,rest,rotations)
                : (t.parent ? t.parent.rotation : Quaternion.identity);
            Matrix4x4 local=ParentWorld(t,rest).inverse*rest[t];
            cached=parent*local.rotation;
            rotations.Add(t,cached);
            return cached;
        }
        /// <summary>
        /// Converts Unity types to Unity.Mathematics types for the setup arrays, keeping x, y, z, w
        /// order.
        /// </summary>
        private static quaternion Q(Quaternion value) { return new quaternion(value.x,value.y,value.z,value.w); }
        private static float3 V(Vector4 value) { return new float3(value.x,value.y,value.z); }
        /// <summary>
        /// Checks all 16 elements by index; name appears only in the exception text.
        /// </summary>
        private static void Finite(Matrix4x4 matrix,string name) {
            for (int i=0;i<16;i++) if (float.IsNaN(matrix[i])||float.IsInfinity(matrix[i]))
                throw new InvalidOperationException("Nonfinite "+name);
        }
    }
}
