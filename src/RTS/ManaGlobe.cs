/*
 * Draws the mana HUD with immediate-mode GUI: a procedurally rendered glass sphere whose liquid
 * follows the pool's fill fraction, with amount, income and demand labels and a stall warning.
 * Draw builds textures and styles once through Ensure, then lays the sphere out beside the minimap
 * or hands off to DrawTak when TakHud is active. Both paths recompute the liquid texture at most
 * once per frame, on a Repaint event. ShowInfo sets a notice that replaces the amount text for the
 * frame it was called in and the next one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Economy;

namespace TAKSuccessor.RTS
{
    // 生命のヒスイの魔水晶: 透明なガラス球。球の中で、純水のように澄んだ自然エネルギーが脈打ち、粒子が浮かぶ。
    public static class ManaGlobe
    {
        /// <summary>
        /// Position in the liquid's unit coordinates (centre 0,0, radius 1), rise speed per second,
        /// radius, and a phase that offsets its twinkle.
        /// </summary>
        struct Sparkle
        {
            public float x, y, speed, size, phase;
        }

        const int Res = 64;          // 球をピクセルで描く解像度
        const float SizeScale = 0.35f; // 表示サイズ（大きくすると見にくいため、ここで調整する）
        /// <summary>
        /// Radius of the glass in those unit coordinates. Liquid is clipped to this circle, and the
        /// value also caps the liquid's alpha.
        /// </summary>
        const float GlassR = 0.93f;
        static Texture2D liquidTex, backTex, frontTex, baseTex, glowTex;
        static Color32[] liquidPx;
        static readonly Sparkle[] sparkles = new Sparkle[10];
        /// <summary>
        /// A shownFill of -1 makes the first UpdateLiquid snap to the target instead of easing, and
        /// a lastUpdateTime of -1 gives that call a zero time step. slosh is extra ripple amplitude
        /// built up by level changes.
        /// </summary>
        static float shownFill = -1f, lastUpdateTime = -1f, slosh;
        /// <summary>
        /// Keeps the liquid from being recomputed twice when Draw runs more than once in a frame.
        /// </summary>
        static int lastFrame = -1;
        /// <summary>
        /// Starts far enough in the past that no notice shows before ShowInfo is first called.
        /// </summary>
        static int infoFrame = -10;
        static GUIStyle amountStyle, rateStyle, warnStyle;

        /// <summary>
        /// Rewritten on every draw by whichever layout ran, covering the globe and its labels.
        /// </summary>
        public static Rect ScreenRect { get; private set; }

        /// <summary>
        /// Reassigned from the pool's faction on every Draw, so UpdateLiquid tints with the last
        /// drawn faction.
        /// </summary>
        static Races.ManaPalette mana = Races.Mana(Race.Race1);
        static readonly Color IncomeColor = new Color(0.55f, 1f, 0.55f);
        static readonly Color DrainColor = new Color(1f, 0.45f, 0.4f);
        static readonly Color NeutralColor = new Color(0.92f, 0.94f, 0.97f);

        /// <summary>注釈パネル用の解説を、数秒間表示する（ホバー・イベント通知で呼ばれる）。</summary>
        public static void ShowInfo(string title, string detail)
        {
            infoTitle = title;
            infoDetail = detail;
            // Both draw paths show the notice only while the current frame is this one or the
            // next, so it stays visible only while ShowInfo keeps being called.
            infoFrame = Time.frameCount;
        }
        static string infoTitle, infoDetail;

        public static void Draw(ManaPool pool)
        {
            if (pool == null) return;
            Ensure();
            mana = Races.Mana(Races.OfFaction(pool.faction));
            // The TakHud layout takes over completely; the sizes below apply only to the default
            // layout.
            if (TakHud.Active) { DrawTak(pool); return; }

            // Size is 17% of screen height, clamped to 110–180, then scaled. At 1080 pixels high:
            // 183.6 clamps to 180, and 180 × 0.35 gives 63.
            float rim = Mathf.Round(Mathf.Clamp(Screen.height * 0.17f, 110f, 180f) * SizeScale);

            const float baseH = 52f;                    // 台座の高さ
            float back = rim * 0.3f;                    // 裏側の透明な薄さ
            // Centred on the minimap horizontally. The base drawn below starts at r.y + rim*0.86
            // and is back tall, so its bottom lands exactly on the screen's bottom edge.
            var r = new Rect(SidePanel.MinimapRect.center.x - rim / 2f,
                Screen.height - back - rim * 0.86f, rim, rim);
            const float margin = 18f;
            // Widened by baseH on each side for the rate labels, and raised to include the amount
            // text above the sphere.
            ScreenRect = new Rect(r.x - baseH, r.y - margin - 6f, rim + 2 * baseH, rim * 0.9f + back + margin + 6f);

            // Capacity is floored at 1 to avoid dividing by zero. The fraction is clamped, so
            // overflowing mana shows as full and negative mana as empty.
            float cap = Mathf.Max(1f, pool.Capacity);
            float target = Mathf.Clamp01(pool.mana / cap);
            // Only Repaint events advance the liquid, and lastFrame skips a second recompute
            // within the same frame.
            if (Event.current.type == EventType.Repaint && Time.frameCount != lastFrame)
            {
                lastFrame = Time.frameCount;
                UpdateLiquid(target);
            }
            bool stalled = pool.Stalled;
            // Swings between 0 and 1 at 6 rad/s, about once a second, while stalled; it is 0
            // otherwise.
            float pulse = stalled ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f) : 0f;

            // 内側から光る。
            float glowA = 0.12f + 0.38f * shownFill;
            GUI.color = new Color(mana.glow.r, mana.glow.g, mana.glow.b, glowA);
            GUI.DrawTexture(new Rect(r.center.x - rim * 0.8f, r.center.y - rim * 0.8f, rim * 1.6f, rim * 1.6f), glowTex);
            GUI.color = Color.white;
            // ① 台座
            float baseW = rim * 0.86f;
            GUI.DrawTexture(new Rect(r.center.x - baseW / 2f, r.y + rim * 0.86f, baseW, back), baseTex);
            // ② 水（裏側の透明さを通して見える）
            GUI.DrawTexture(r, backTex);
            GUI.DrawTexture(r, liquidTex);
            // ③ ガラスの前面（表面の反射）
            GUI.color = stalled
                ? Color.Lerp(Color.white, new Color(1f, 0.35f, 0.3f), 0.35f + 0.5f * pulse)
                : Color.white;
            GUI.DrawTexture(r, frontTex);
            GUI.color = Color.white;

            // Font sizes are reassigned on every draw because other code in this class changes
            // these shared styles.
            amountStyle.fontSize = 13;                // 球の数値文字
            rateStyle.fontSize = 12;
            warnStyle.fontSize = 11;
            var amountR = new Rect(r.x - baseH, r.y - margin - 2f, rim + 2 * baseH, margin);
            float textTop = amountR.y;                       // 数値はここから順に下へ
            // The notice takes the amount label's place. textTop moves up to the notice so the
            // stall warning stays above it.
            if (Time.frameCount - infoFrame <= 1 && !string.IsNullOrEmpty(infoTitle))
            {
                // ホバー・イベントの解説は、資源バーの下に出す。
                var notice = new Rect(SidePanel.Left + 4, amountR.y - 16f, SidePanel.Width - 8, 34f);
                textTop = notice.y;
                var anchBak = amountStyle.alignment;
                amountStyle.alignment = TextAnchor.UpperCenter;
                Shadowed(new Rect(notice.x, notice.y, notice.width, 18f),
                    "<b>" + infoTitle + "</b>", amountStyle, new Color(1f, 0.9f, 0.6f));
                warnStyle.alignment = TextAnchor.UpperCenter;
                Shadowed(new Rect(notice.x, notice.y + 18f, notice.width, 16f),
                    infoDetail, warnStyle, new Color(0.85f, 0.9f, 0.95f));
                amountStyle.alignment = anchBak;
            }
            else
            {
                // Mana is floored and capacity shown without decimals; the shadow copy drops the
                // colour tag through StripColors.
                string label = $"<b>{Mathf.FloorToInt(pool.mana)}</b><color=#9DB3CC> / {cap:0}</color>";
                Shadowed(amountR, label, amountStyle, Color.white);
            }

            // 増減の数値は球の左右に。
            float rateFontSize = rateStyle.fontSize;
            // Centres a label box 1.8 font sizes tall on the sphere's centre line.
            float yMid = r.center.y - rateFontSize * 0.9f;
            var incomeR = new Rect(r.x - baseH, yMid, baseH - 4f, rateFontSize * 1.8f);
            var drainR = new Rect(r.xMax + 4f, yMid, baseH - 4f, rateFontSize * 1.8f);
            rateStyle.alignment = TextAnchor.MiddleRight;
            Shadowed(incomeR, $"<b>+{pool.Income:0.0}</b>", rateStyle, IncomeColor);
            rateStyle.alignment = TextAnchor.MiddleLeft;
            Shadowed(drainR, $"<b>−{pool.Demand:0.0}</b>", rateStyle,
                pool.Demand > pool.Income + 1e-3f ? DrainColor : NeutralColor);

            if (stalled)
            {
                warnStyle.alignment = TextAnchor.LowerCenter;
                warnStyle.wordWrap = true;
                // Placed 36 pixels above textTop, so it sits above whichever text is showing, the
                // amount or the notice.
                Shadowed(new Rect(SidePanel.Left + 4, textTop - 36f, SidePanel.Width - 8, 34f),
                    $"<b>MANA EMPTY - building at {pool.Efficiency:P0} speed</b>",
                    warnStyle, Color.Lerp(DrainColor, Color.white, pulse * 0.4f));
                warnStyle.wordWrap = false;
            }

            GUI.color = Color.white;
        }

        // 蛇口型HUD: 背後の球＋蛇口（CrystalBallEffect）＋今ある量。
        static void DrawTak(ManaPool pool)
        {
            float S = TakHud.S;
            var o = TakHud.P(48f, 306f, 38f, 37f);   // 球（蛇口PNGの開口部の中心を合わせた）
            var s = TakHud.P(14f, 269f, 104f, 34f);  // 今ある量
            ScreenRect = TakHud.P(0f, 262f, 128f, 90f);

            float cap = Mathf.Max(1f, pool.Capacity);
            float target = Mathf.Clamp01(pool.mana / cap);
            if (Event.current.type == EventType.Repaint && Time.frameCount != lastFrame)
            {
                lastFrame = Time.frameCount;
                UpdateLiquid(target);
            }
            bool stalled = pool.Stalled;
            float pulse = stalled ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f) : 0f;

            var egg = TakHud.Tex("crystalballeffect", "CrystalBallEffect",
                Mathf.FloorToInt(Time.unscaledTime * 12f) % 24);
            if (egg != null) GUI.DrawTexture(o, egg);   // とがった球＋蛇口
            GUI.color = new Color(1f, 1f, 1f, 0.8f);    // ガラスごしに見せる
            // Liquid is inset by one scaled pixel on each side and drawn at 80% alpha.
            GUI.DrawTexture(new Rect(o.x + 1f * S, o.y + 1f * S, o.width - 2f * S, o.height - 2f * S), liquidTex);
            GUI.color = new Color(mana.glow.r, mana.glow.g, mana.glow.b, 0.1f + 0.3f * shownFill);
            GUI.DrawTexture(new Rect(o.center.x - o.width * 0.9f, o.center.y - o.height * 0.9f,
                o.width * 1.8f, o.height * 1.8f), glowTex);
            if (stalled)
            {
                GUI.color = new Color(1f, 0.2f, 0.15f, 0.25f + 0.35f * pulse);
                GUI.DrawTexture(o, glowTex);
            }
            GUI.color = Color.white;

            var smallS = TakHud.Small;
            var smallAnch = smallS.alignment;
            smallS.alignment = TextAnchor.MiddleCenter;
            // 収入は左、消費は右。
            TakHud.Label(TakHud.P(4f, 314f, 42f, 20f), $"+{pool.Income:0.0}", TakHud.Text, IncomeColor);
            TakHud.Label(TakHud.P(84f, 314f, 40f, 20f), $"−{pool.Demand:0.0}", TakHud.Text,
                pool.Demand > pool.Income + 1e-3f ? DrainColor : NeutralColor);
            var textS = TakHud.Text;
            var textAnch = textS.alignment;
            textS.alignment = TextAnchor.MiddleCenter;
            smallS.alignment = TextAnchor.MiddleCenter;
            var q = new Rect(s.x + 2f, s.y + 1f * S, s.width - 4f, s.height * 0.5f);
            var q2 = new Rect(s.x + 2f, s.y + s.height * 0.5f, s.width - 4f, s.height * 0.5f - 1f * S);
            // Same two-frame notice rule as Draw: the title replaces the amount, and TipBox
            // receives title and detail.
            if (Time.frameCount - infoFrame <= 1 && !string.IsNullOrEmpty(infoTitle))
            {
                TakHud.Label(new Rect(s.x + 2f, s.y, s.width - 4f, s.height), infoTitle, textS);
                TakHud.TipBox(infoTitle, infoDetail);
            }
            else
            {
                TakHud.Label(q, $"{Mathf.FloorToInt(pool.mana)}<color=#B8A88A> / {cap:0}</color>",
                    textS, Color.white);
                if (stalled)
                    TakHud.Label(q2, $"MANA EMPTY - {pool.Efficiency:P0} speed",
                        smallS, Color.Lerp(DrainColor, Color.white, pulse * 0.4f));
                else
                    TakHud.Label(q2, "Mana", smallS);
            }
            // Restores the alignments changed above, so later users of these shared styles see
            // their earlier values.
            textS.alignment = textAnch;
            smallS.alignment = smallAnch;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a dark copy 1.5 pixels down-right with colour tags stripped, so tags cannot tint
        /// the shadow. It then draws the real text and restores the style's colour.
        /// </summary>
        static void Shadowed(Rect r, string text, GUIStyle style, Color c)
        {
            var bak = style.normal.textColor;
            style.normal.textColor = new Color(0, 0, 0, 0.85f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), StripColors(text), style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
            style.normal.textColor = bak;
        }

        static string StripColors(string s)
        {
            // <color=#xxxxxx>...</color> の色指定を除いて影用文字列にする。
            int i;
            // Removes each opening colour tag up to its '>'. For example,
            // "<b>12</b><color=#9DB3CC> / 100</color>" becomes "<b>12</b> / 100"; bold tags stay.
            while ((i = s.IndexOf("<color=")) >= 0)
            {
                int j = s.IndexOf('>', i);
                s = s.Remove(i, j - i + 1);
            }
            return s.Replace("</color>", "");
        }

        // 球中心に立てた平面で球を切ったとき、下側の体積が全体のフラクションfになる
        // 切断面の高さを求める（3t²−2t³ = f を二分法で解く）。
        static float HeightForVolume(float f)
        {
            // t is the normalised height from the bottom. For example, f=0.5 gives 3·0.25 −
            // 2·0.125 = 0.5, so t=0.5. Eighteen halvings narrow the interval to 1/262144.
            if (f <= 0f) return 0f;
            if (f >= 1f) return 1f;
            float t0 = 0f, t1 = 1f;
            for (int i = 0; i < 18; i++)
            {
                float t = (t0 + t1) * 0.5f;
                if (t * t * (3f - 2f * t) < f) t0 = t; else t1 = t;
            }
            return (t0 + t1) * 0.5f;
        }

        // 液面。球心(0,0)・半径1の座標系で、y 以下を液面の内側とする。
        // 表面の模様: 何重もの正弦の重ね合わせによる細い揺れ。
        static void UpdateLiquid(float target)
        {
            float now = Time.unscaledTime;
            // The step is capped at 0.1 s, so a long pause eases normally instead of jumping.
            float dt = lastUpdateTime < 0f ? 0f : Mathf.Min(0.1f, now - lastUpdateTime);
            lastUpdateTime = now;
            if (shownFill < 0f) shownFill = target;
            float prev = shownFill;
            // Frame-rate-independent easing at rate 5 per second. After 0.1 s, 1 − e^−0.5 ≈ 39% of
            // the remaining gap is closed.
            shownFill = Mathf.Lerp(shownFill, target, 1f - Mathf.Exp(-5f * dt));
            // Slosh decays as e^−1.6t, grows by 1.2 times each level change, and is capped at
            // 0.07.
            slosh = Mathf.Min(0.07f, slosh * Mathf.Exp(-1.6f * dt) + Mathf.Abs(shownFill - prev) * 1.2f);

            float level = HeightForVolume(shownFill);   // 体積比に対する液面の高さ（0..1）
            // Level 0 puts the surface at −0.93, the glass bottom; level 1 puts it at 0.93, the
            // top.
            float yTop = -GlassR + 1.86f * level;     // 球座標での液面（水が無いときは球の底へ消える）
            // Ripple is 0.01 plus slosh, and zero when nearly empty so waves never show above a
            // drained bottom.
            float ripple = (0.010f + slosh) * (shownFill > 0.002f ? 1f : 0f);

            for (int i = 0; i < sparkles.Length; i++)
            {
                var s = sparkles[i];
                s.y += s.speed * dt;                                   // 上へ浮かぶ
                // A sparkle respawns within 0.02 of the surface, or when its speed is not
                // positive, as in a default struct.
                if (s.y > yTop - 0.02f || s.speed <= 0f) Respawn(ref s);
                sparkles[i] = s;
            }

            // With Res 64, one pixel is 0.03125 units and aa about 0.047, roughly 1.5 pixels of
            // anti-aliased edge.
            float pix = 2f / Res;                   // 1ピクセルの大きさ
            float aa = 1.5f * pix;                  // 縁の硬さ（ぎざぎざ防止）
            for (int py = 0; py < Res; py++)
            {
                float y = -1f + (py + 0.5f) * pix;
                for (int px = 0; px < Res; px++)
                {
                    float x = -1f + (px + 0.5f) * pix;
                    float r = Mathf.Sqrt(x * x + y * y);    // 球心からの距離
                    int i = py * Res + px;
                    float inside = Mathf.Clamp01((GlassR - r) / aa);   // ガラスの外は透明
                    if (inside <= 0f || shownFill <= 0.0005f)
                    {
                        liquidPx[i] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    // surf is the wavy surface height minus this pixel's y, so it is positive
                    // below the surface.
                    float surf = yTop + ripple * (Mathf.Sin(x * 5.5f + now * 2.1f) * 0.7f
                                                + Mathf.Sin(x * 11f - now * 3.3f) * 0.3f) - y;
                    // Exactly 0.5 at the surface, ramping over aa for a soft waterline.
                    float cut = Mathf.Clamp01(surf / aa + 0.5f);   // 液面より下なら不透明
                    if (cut <= 0f)
                    {
                        liquidPx[i] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // Depth reaches 1, the deep colour, 1.1 units below the surface.
                    float depth = Mathf.Clamp01(surf / 1.1f);
                    var c = Color.Lerp(mana.bright, mana.deep, depth);   // 液面は明るく、奥ほど深い
                    float rim = r / GlassR;                              // 縁の陰影（透明さを保ったまま）
                    // Darkens toward the glass, up to 42% at the rim, following the cube of the
                    // normalised radius.
                    c *= 1f - 0.42f * rim * rim * rim;

                    // Inner glow centred at (−0.08, −0.25) with radius 0.75 and squared falloff.
                    float core = Mathf.Clamp01(1f - Mathf.Sqrt((x + 0.08f) * (x + 0.08f) + (y + 0.25f) * (y + 0.25f)) / 0.75f);
                    c += mana.core * core * core;                        // 球中心の内側の光＝生命の息吹

                    // Within 0.06 of the surface, the colour blends toward the surface colour by
                    // up to 75%.
                    if (surf < 0.06f) c = Color.Lerp(c, mana.surface, (1f - surf / 0.06f) * 0.75f);  // 波頭のきらめき

                    for (int s = 0; s < sparkles.Length; s++)
                    {
                        var sp = sparkles[s];
                        float dx = x - sp.x, dy = y - sp.y;
                        float d2 = dx * dx + dy * dy;
                        float sr = sp.size * sp.size;
                        // Each sparkle influences pixels within twice its size, where d² <
                        // 4·size².
                        if (d2 >= sr * 4f) continue;
                        float glow = 0.6f + 0.4f * Mathf.Sin(now * 7f + sp.phase);
                        c = Color.Lerp(c, mana.sparkle, Mathf.Clamp01(1f - d2 / (sr * 4f)) * 0.85f * glow);
                    }

                    // Alpha peaks at GlassR, 0.93, so even deep liquid stays slightly see-through.
                    float a = GlassR * inside * cut;
                    liquidPx[i] = new Color32(
                        (byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f),
                        (byte)(Mathf.Clamp01(c.b) * 255f), (byte)(a * 255f));
                }
            }
            liquidTex.SetPixels32(liquidPx);
            liquidTex.Apply(false);
        }

        static void Respawn(ref Sparkle s)
        {
            s.x = UnityEngine.Random.Range(-0.6f, 0.6f);
            // New sparkles start just above the glass bottom.
            s.y = -GlassR + UnityEngine.Random.Range(0.02f, 0.25f);   // 底からゆっくり浮かぶ
            s.speed = UnityEngine.Random.Range(0.12f, 0.32f);
            s.size = UnityEngine.Random.Range(0.012f, 0.024f);
            s.phase = UnityEngine.Random.Range(0f, 6.28f);
        }

        static void Ensure()
        {
            // Lazy one-time setup; liquidTex doubles as the "already built" flag for every texture
            // and style.
            if (liquidTex != null) return;
            liquidTex = NewTex(Res, Res);
            liquidPx = new Color32[Res * Res];
            backTex = BuildGlass(front: false);
            frontTex = BuildGlass(front: true);
            baseTex = BuildBase(160, 48);
            glowTex = BuildGlow(64);
            for (int i = 0; i < sparkles.Length; i++)
            {
                Respawn(ref sparkles[i]);
                var s = sparkles[i];
                // Initial heights are scattered by up to 1.2 units so sparkles don't all rise from
                // the bottom together.
                s.y += UnityEngine.Random.Range(0f, 1.2f);
                sparkles[i] = s;
            }
            // Built from GUI.skin, so Ensure must run inside GUI drawing code, as Draw does.
            amountStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.LowerCenter,
                richText = true,
                fontStyle = FontStyle.Normal,
                clipping = TextClipping.Overflow
            };
            rateStyle = new GUIStyle(GUI.skin.label) { richText = true, clipping = TextClipping.Overflow };
            warnStyle = new GUIStyle(GUI.skin.label) { richText = true, clipping = TextClipping.Overflow };
        }

        static Texture2D NewTex(int w, int h, bool mips = false)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, mips);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // Textures survive scene loads and are never saved, matching static fields that last
            // the whole run.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // ガラス球。前面は球の手前を歪みなく映す（ミップの縮小で滑らかになる）。
        // 背面はかなり透ける。どちらもガラスらしい硬質な屈折と反射つき。
        static Texture2D BuildGlass(bool front)
        {
            // Rendered at 256 with mipmaps so it stays smooth when drawn at about 63 pixels.
            var t = NewTex(256, 256, mips: true);
            var px = new Color[256 * 256];
            float step = 2f / 256;
            float aa = 1.5f * step;
            for (int y = 0; y < 256; y++)
            {
                float fy = -1f + (y + 0.5f) * step;
                for (int x = 0; x < 256; x++)
                {
                    float fx = -1f + (x + 0.5f) * step;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    float edge = Mathf.Clamp01((1f - r) / aa);
                    var c = new Color(0, 0, 0, 0);
                    if (edge > 0f)
                    {
                        if (!front)
                        {
                            // Back glass alpha rises from 0.16 at the centre to 0.46 at the edge.
                            float a = 0.16f + 0.3f * Mathf.Pow(r, 4f);
                            c = new Color(0.3f, 0.42f, 0.55f, a);
                            // 球の底側は少し暗いガラス
                            c = Color.Lerp(c, new Color(0.05f, 0.08f, 0.12f, 0.45f), Mathf.Clamp01(-fy - 0.5f) * 0.6f);
                        }
                        else
                        {
                            // 縁の薄膜フレネル反射
                            float ring = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.80f, 0.995f, r));
                            c = new Color(0.82f, 0.92f, 1f, ring * 0.5f);
                            // 縁の陰影
                            float shade = Mathf.InverseLerp(0.955f, 0.995f, r);
                            c = Blend(c, new Color(0.03f, 0.05f, 0.08f, 0.85f * shade));
                            // 大きなハイライト
                            float hx = fx + 0.4f, hy = fy - 0.42f;
                            float cos = Mathf.Cos(0.62f), sin = Mathf.Sin(0.62f);
                            // Rotates by 0.62 rad into an ellipse with semi-axes 0.30 and 0.14,
                            // centred at (−0.4, 0.42).
                            float qx = (hx * cos + hy * sin) / 0.30f, qy = (-hx * sin + hy * cos) / 0.14f;
                            float d1 = qx * qx + qy * qy;
                            if (d1 < 1f) c = Blend(c, new Color(1, 1, 1, 0.42f * (1f - d1) * (1f - d1)));
                            // 小さな二次ハイライト
                            float d2 = ((fx + 0.5f) * (fx + 0.5f) + (fy - 0.5f) * (fy - 0.5f)) / 0.003025f;
                            if (d2 < 1f) c = Blend(c, new Color(1, 1, 1, 0.9f * (1f - d2)));
                            // 縁に沿った細い帯
                            float ang = Mathf.Atan2(fy, fx) * Mathf.Rad2Deg;
                            // A band between radius 0.76 and 0.86, limited to angles from −75° to
                            // −5°.
                            if (r > 0.76f && r < 0.86f && ang > -75f && ang < -5f)
                            {
                                float band = 1f - Mathf.Abs(r - 0.81f) / 0.05f;
                                // A half sine over the angle range fades the band to zero at both
                                // ends.
                                float tap = Mathf.Sin(Mathf.InverseLerp(-75f, -5f, ang) * Mathf.PI);
                                c = Blend(c, new Color(0.85f, 0.95f, 1f, 0.28f * band * tap));
                            }
                        }
                        // Multiplying by edge anti-aliases the circle's outline for both faces.
                        c.a *= edge;
                    }
                    px[y * 256 + x] = c;
                }
            }
            t.SetPixels(px);
            // Rebuilds the mip chain only when the texture has one.
            t.Apply(t.mipmapCount > 1);
            return t;
        }

        // 台座: 円錐＋金の縁取り＋影の付いた底の縁。
        static Texture2D BuildBase(int w, int h)
        {
            var t = NewTex(w, h, mips: true);
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                float ft = (y + 0.5f) / h;                       // 0=上（台座の下側）, 1=下（底の縁）
                // Half-width shrinks from 50% to 34% of the texture width.
                float half = Mathf.Lerp(0.5f, 0.34f, ft) * w;    // 徐々に狭くなる
                for (int x = 0; x < w; x++)
                {
                    float d = Mathf.Abs(x + 0.5f - w * 0.5f);
                    float inside = Mathf.Clamp01(half - d);
                    // The last 3% of rows fade out over about one pixel to soften the bottom edge.
                    if (ft > 0.97f) inside *= Mathf.Clamp01((1f - ft) * h);   // 底の縁を丸く
                    if (inside <= 0f) { px[y * w + x] = Color.clear; continue; }

                    float nd = d / half;                         // 中心=0, 側面=1
                    float curve = 0.55f + 0.45f * Mathf.Cos(nd * Mathf.PI * 0.5f);      // 円錐の地肌
                    var c = Color.Lerp(new Color(0.30f, 0.18f, 0.09f), new Color(0.52f, 0.33f, 0.17f), ft) * curve;
                    // Two gold bands, at 6–14% and 70–82% of the height, with shading that follows
                    // the curve.
                    if ((ft > 0.70f && ft < 0.82f) || (ft > 0.06f && ft < 0.14f))        // 金の縁取り
                        c = new Color(0.95f, 0.72f, 0.28f) * (0.5f + 0.6f * curve);
                    if (ft > 0.9f) c *= 0.75f;                   // 底の縁は影に
                    c.a = inside;
                    px[y * w + x] = c;
                }
            }
            t.SetPixels(px);
            t.Apply(t.mipmapCount > 1);
            return t;
        }

        // 中心からの白い光（球の背後に映す）。
        static Texture2D BuildGlow(int n)
        {
            var t = NewTex(n, n);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float fx = (x + 0.5f) / n * 2f - 1f, fy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    // Alpha falls off quadratically from 1 at the centre to 0 at radius 1.
                    float a = Mathf.Clamp01(1f - r);
                    px[y * n + x] = new Color(1, 1, 1, a * a);
                }
            t.SetPixels(px);
            t.Apply(t.mipmapCount > 1);
            return t;
        }

        static Color Blend(Color dst, Color src)
        {
            // Compositing of straight, non-premultiplied colours with src on top. For example, src
            // alpha 0.5 over dst alpha 0.5 gives alpha 0.75, and the colour is divided by that
            // alpha.
            float a = src.a + dst.a * (1f - src.a);
            if (a <= 0f) return Color.clear;
            var c = (src * src.a + dst * dst.a * (1f - src.a)) / a;
            c.a = a;
            return c;
        }
    }
}
