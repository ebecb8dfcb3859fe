/*
 * Rolls a puzzle ball cell by cell after a mouse drag, keeping its grid index pos and its
 * transform in step. A drag on any grouped ball is routed to the group leader, whose parent is
 * itself. The leader picks a direction, asks MainGame whether it and all its children can enter
 * the next cell, and keeps sliding each frame until a cell refuses. Each slide is bracketed by
 * MoveStart and MoveEnd.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class Ball : MonoBehaviour {
    /// <summary>
    /// Indexed by dir: 0 is −x, 1 is +z, 2 is +x, 3 is −z, matching MainGame.MoveBall's −1, +xx,
    /// +1, −xx steps on pos.
    /// </summary>
    public static readonly Vector3[] vs = { Vector3.left, Vector3.forward, Vector3.right, Vector3.back };
    
    private Vector3 targetPos, velocity;
    public int num, pos, initPos;
    public Image ball2D;
    public Ball parent;
    public int startPos = -1, dir = -1;
    public List<Ball> children;
    
    private void Start() {
        // The collider lets Unity send OnMouseDrag to this ball.
        gameObject.AddComponent<SphereCollider>();
    }
    
    /// <summary>
    /// The first child turns this ball into a leader whose parent is itself; the other methods test
    /// parent == this to act for the whole group.
    /// </summary>
    public void AddChild(Ball child) {
        if (parent == null) {
            parent = this;
            children = new List<Ball>();
        }
        children.Add(child);
        child.parent = this;
    }
    
    public int GetDir() {
        return parent == null ? dir : parent.dir;
    }
    
    public int GetNext() {
        int t = Camera.main.GetComponent<MainGame>().MoveBall(this);
        if (parent == this && t >= 0) {
            bool m = true;
            for (int i = 0; i < children.Count; i++) {
                m &= Camera.main.GetComponent<MainGame>().MoveBall(children[i]) >= 0;
            }
            if (!m) {
                t = -1;
            }
        }
        return t;
    }
    
    public void RollTo(Vector3 v) {
        RollBy(v - transform.position);
    }
    
    public void RollBy(Vector3 v) {
        if (parent == this) {
            foreach (Ball k in children) {
                k.transform.Rotate(Vector3.Cross(Vector3.up, v) * 360 / Mathf.PI, Space.World);
                k.transform.position += v;
            }
        }
        // This gives rolling without slipping at radius 0.5: distance d turns the ball 2d radians,
        // which is 360·d/π degrees, about the horizontal axis perpendicular to v.
        transform.Rotate(Vector3.Cross(Vector3.up, v) * 360 / Mathf.PI, Space.World);
        transform.position += v;
    }
    
    public void SetPos(int pos) {
        // Children shift by the same offset so the group keeps its shape, e.g. leader 12→13 moves
        // a child from 22 to 23.
        int dif = pos - this.pos;
        if (parent == this) {
            foreach (Ball k in children) {
                k.pos += dif;
            }
        }
        this.pos = pos;
    }
    
    public void Go(Vector2 v) {
        if (v.magnitude < 0.3) {
            return;
        }
        if (Vector2.Angle(v, Vector2.left) < 30) {
            dir = 0;
        }
        else if (Vector2.Angle(v, Vector2.up) < 30) {
            dir = 1;
        }
        else if (Vector2.Angle(v, Vector2.right) < 30) {
            dir = 2;
        }
        else if (Vector2.Angle(v, Vector2.down) < 30) {
            dir = 3;
        }
        else { return; }
        // pos jumps to the next cell at once while the transform still rolls toward targetPos;
        // startPos keeps the origin for MoveStart's history entry.
        startPos = pos;
        int next = GetNext();
        if (next < 0) {
            dir = startPos = -1;
            return;
        }
        velocity = 12 * vs[dir];
        SetPos(next);
        targetPos = transform.position + vs[dir];
        Camera.main.GetComponent<MainGame>().MoveStart(this);
    }
    
    private void OnMouseDrag() {
        if (dir < 0 && !Camera.main.GetComponent<MainGame>().IsMoving()) {
            (parent == null || parent == this ? this : parent).Go(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")));
        }
    }
    
    private void Update() {
        if (parent == null || parent == this) {
            if (dir >= 0) {
                RollBy(velocity * Time.deltaTime);
                // An angle over 90° means the ball has passed targetPos; it then either snaps back
                // there and stops, or takes the next cell and keeps sliding.
                if (Vector3.Angle(targetPos - transform.position, velocity) > 90) {
                    int next = GetNext();
                    if (next < 0) {
                        dir = startPos = -1;
                        RollTo(targetPos);
                        Camera.main.GetComponent<MainGame>().MoveEnd(this);
                        return;
                    }
                    SetPos(next);
                    targetPos += vs[dir];
                }
            }
        }
    }
    
    public void OnDestroy() {
        children = null;
        parent = null;
        if (ball2D != null) {
            Destroy(ball2D.gameObject);
        }
        Destroy(gameObject);
    }
}
