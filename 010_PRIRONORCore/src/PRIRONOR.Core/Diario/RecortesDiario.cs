/*
 * Draws a sprite as a paper cutout pasted into the journal: a slightly rotated sheet with a
 * stacked soft shadow, the art fitted inside at its own aspect ratio, and one or two strips of
 * tape. It draws only during Repaint, when the bounds are visible and the journal's ink fade at
 * that height is above zero. GUI.matrix and GUI.color are restored in finally blocks, so the
 * rotation and tint do not leak into later IMGUI calls.
 */
using UnityEngine;

namespace PRIRONOR.Core.Diario;

public static class RecortesDiario
{
    public static void Dibujar(Rect bounds, Sprite sprite, float alpha = 1f, float angle = -1.4f)
    {
        if (sprite == null || Event.current.type != EventType.Repaint ||
            !DiarioEscritor.Visible(bounds.y, bounds.height)) return;
        float tinta = DiarioEscritor.Tinta01(bounds.y);
        if (tinta <= 0f) return;
        Matrix4x4 prevMatrix = GUI.matrix;
        Color prevColor = GUI.color;
        try
        {
            // Padding is 8.5% of the shorter side, so a 100×80 bound gets 6.8.
            float pad = Mathf.Min(bounds.width, bounds.height) * .085f;
            var rect = new Rect(bounds.x + pad, bounds.y + pad, bounds.width - pad * 2, bounds.height - pad * 2);
            // The tilt is clamped to ±3 degrees around the bounds centre. Everything drawn
            // afterwards, tape included, inherits it.
            GUIUtility.RotateAroundPivot(Mathf.Clamp(angle, -3f, 3f), bounds.center);
            var paper = PapelArte.Hoja ?? Pergamino.Pagina;
            float drawAlpha = prevColor.a * Mathf.Clamp01(alpha) * tinta;
            // Shadow offsets and tape width scale against a 90-unit reference, clamped to 0.5–2.
            float scale = Mathf.Clamp(Mathf.Min(bounds.width, bounds.height) / 90f, .5f, 2f);
            // Four offset copies at 4.5% alpha each, drawn from farthest to nearest, build the
            // shadow before the sheet itself.
            for (int i = 4; i >= 1; i--)
            {
                GUI.color = new Color(.18f, .1f, .05f, drawAlpha * .045f);
                GUI.DrawTexture(new Rect(rect.x + i * scale * .55f, rect.y + i * scale * .8f,
                    rect.width + i * scale * .3f, rect.height + i * scale * .3f), paper);
            }
            GUI.color = new Color(1, 1, 1, drawAlpha);
            GUI.DrawTexture(rect, paper);

            // El arte queda inscrito en el papel conservando su proporción, no estirado hasta la esquina.
            float inset = Mathf.Clamp(Mathf.Min(rect.width, rect.height) * .055f, 2f, 10f);
            var art = new Rect(rect.x + inset, rect.y + inset, rect.width - inset * 2, rect.height - inset * 2);
            // Max with 1 avoids dividing by a zero sprite height. For example, a 200×100 sprite in
            // a 100×100 area has aspect 2. Since 1 < 2, the art height becomes 50 and it is
            // centred 25 units down.
            float aspect = sprite.rect.width / Mathf.Max(1f, sprite.rect.height);
            if (art.width / art.height > aspect)
            {
                float w = art.height * aspect;
                art.x += (art.width - w) * .5f;
                art.width = w;
            }
            else
            {
                float h = art.width / aspect;
                art.y += (art.height - h) * .5f;
                art.height = h;
            }
            MTGui.Icon(art, sprite);

            // Una cinta en el formato normal; en paneles grandes, otra en la esquina opuesta.
            bool panoramico = bounds.width > 150f && bounds.height > 100f;
            float tapeW = Mathf.Min(rect.width * (panoramico ? .2f : .54f), 70f * scale);
            Cinta(new Vector2(rect.x + rect.width * (panoramico ? .16f : .5f), rect.y + inset * .45f),
                tapeW, panoramico ? -19f : -8f, drawAlpha);
            if (panoramico) Cinta(new Vector2(rect.xMax - rect.width * .14f, rect.yMax - inset * .7f),
                tapeW * .87f, -27f, drawAlpha);
        }
        finally { GUI.matrix = prevMatrix; GUI.color = prevColor; }
    }

    private static void Cinta(Vector2 center, float width, float angle, float alpha)
    {
        // The tape adds its own rotation on top of the caller's matrix and restores only the
        // matrix. Colour is left for the caller's finally to reset.
        Matrix4x4 prev = GUI.matrix;
        try
        {
            GUIUtility.RotateAroundPivot(angle, center);
            GUI.color = new Color(1, 1, 1, alpha * .87f);
            GUI.DrawTexture(new Rect(center.x - width / 2, center.y - width / 6, width, width / 3),
                PapelArte.Cinta ?? Pergamino.Pagina);
        }
        finally { GUI.matrix = prev; }
    }
}
