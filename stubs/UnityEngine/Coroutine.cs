// Stand-in for Unity's Coroutine: one running IEnumerator of a MonoBehaviour, stepped by Bucle as Unity does.
using System;
using System.Collections;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Espera { Fotograma, Segundos, FinFotograma, Fijo, Hija, Personal, Nada }

        internal MonoBehaviour m_dueno;
        internal IEnumerator m_rutina;
        internal Coroutine m_padre;      // the coroutine that yielded this one and waits for it
        internal bool m_anidada;         // started by yielding an IEnumerator: stops with its parent
        internal bool m_terminada;
        internal Espera m_espera = Espera.Nada;
        internal float m_hasta;
        internal int m_fotograma;
        internal Coroutine m_hija;
        internal CustomYieldInstruction m_personal;

        private Coroutine() { }

        internal static Coroutine Iniciar(MonoBehaviour dueno, IEnumerator rutina, Coroutine padre)
        {
            var c = new Coroutine { m_dueno = dueno, m_rutina = rutina, m_padre = padre, m_anidada = padre != null };
            Bucle.Corrutinas.Add(c);
            c.Avanzar();
            return c;
        }

        internal void Detener()
        {
            if (m_terminada) return;
            m_terminada = true;
            Bucle.Corrutinas.Remove(this);
            if (m_hija != null && m_hija.m_anidada) m_hija.Detener();
        }

        // Can it resume in the phase after Update?
        internal bool Lista()
        {
            if (m_terminada || Time.frameCount <= m_fotograma) return false;
            switch (m_espera)
            {
                case Espera.Fotograma: return true;
                case Espera.Segundos: return Time.time >= m_hasta;
                case Espera.Personal: return !m_personal.keepWaiting;
                default: return false;
            }
        }

        internal void Avanzar()
        {
            if (m_terminada) return;
            if (m_dueno == null)
            {
                Detener();
                return;
            }
            bool sigue;
            try
            {
                sigue = m_rutina.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, m_dueno);
                sigue = false;
            }
            if (m_terminada) return;
            if (!sigue)
            {
                Detener();
                Coroutine padre = m_padre;
                if (padre != null && !padre.m_terminada && padre.m_espera == Espera.Hija && padre.m_hija == this)
                {
                    padre.m_hija = null;
                    padre.Avanzar();
                }
                return;
            }
            Esperar(m_rutina.Current);
        }

        private void Esperar(object y)
        {
            m_fotograma = Time.frameCount;
            m_hija = null;
            m_personal = null;
            switch (y)
            {
                case null:
                    m_espera = Espera.Fotograma;
                    break;
                case WaitForSeconds w:
                    m_espera = Espera.Segundos;
                    m_hasta = Time.time + w.m_Seconds;
                    break;
                case WaitForEndOfFrame _:
                    m_espera = Espera.FinFotograma;
                    break;
                case WaitForFixedUpdate _:
                    m_espera = Espera.Fijo;
                    break;
                case Coroutine c:
                    if (c.m_terminada)
                    {
                        m_espera = Espera.Fotograma;
                    }
                    else
                    {
                        m_espera = Espera.Hija;
                        m_hija = c;
                        if (c.m_padre == null) c.m_padre = this;
                    }
                    break;
                case CustomYieldInstruction p:
                    m_espera = Espera.Personal;
                    m_personal = p;
                    break;
                case IEnumerator e:
                    m_espera = Espera.Hija;
                    m_hija = new Coroutine { m_dueno = m_dueno, m_rutina = e, m_padre = this, m_anidada = true };
                    Bucle.Corrutinas.Add(m_hija);
                    m_hija.Avanzar();
                    break;
                default:
                    m_espera = Espera.Fotograma;
                    break;
            }
        }
    }
}
