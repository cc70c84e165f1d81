# Writes the placeholder rig blade.rig in the BLD1 format read by BladeRig (src/BladeRig.cs).
import math, os, struct

out = bytearray(b"BLD1")
def put(fmt, *values): out.extend(struct.pack("<" + fmt, *values))
def text(s):
    data = s.encode("utf-8"); put("H", len(data)); out.extend(data)

def quat(axis, degrees):
    h = math.radians(degrees) / 2; x, y, z = axis; n = math.sqrt(x*x + y*y + z*z)
    return (x/n*math.sin(h), y/n*math.sin(h), z/n*math.sin(h), math.cos(h))
def mul(a, b):  # Hamilton product a*b, (x, y, z, w)
    ax, ay, az, aw = a; bx, by, bz, bw = b
    return (aw*bx + ax*bw + ay*bz - az*by, aw*by - ax*bz + ay*bw + az*bx,
            aw*bz + ax*by - ay*bx + az*bw, aw*bw - ax*bx - ay*by - az*bz)
def pose(position, rotation=(0, 0, 0, 1)): put("10f", *position, *rotation, 1, 1, 1)

# Coatings: name, colour, metallic, roughness, emission.
coatings = [("Kimono cloth", (.12, .10, .15), 0, .8, (0, 0, 0)),
            ("Katana steel", (.78, .80, .84), .9, .25, (0, 0, 0)),
            ("Visor glass", (.05, .02, .03), .2, .1, (.25, 0, .02))]
put("i", len(coatings))
for name, color, metallic, roughness, emission in coatings:
    text(name); put("3f", *color); put("2f", metallic, roughness); put("3f", *emission)

# Bones: name, parent, local rest position (about 2 units tall, y up, facing +z).
bones = [("Root", -1, (0, 0, 0)), ("Hips", 0, (0, 1.0, 0)), ("Spine", 1, (0, .25, 0)),
         ("Head", 2, (0, .55, 0)), ("ArmR", 2, (.24, .4, 0))]
put("i", len(bones))
for name, parent, position in bones:
    text(name); put("i", parent); pose(position)

# Face axes (u, v) with u x v = normal, so (0, 1, 2) and (0, 2, 3) face outwards.
FACES = [((0,1,0),(0,0,1)), ((0,0,1),(0,1,0)), ((0,0,1),(1,0,0)),
         ((1,0,0),(0,0,1)), ((1,0,0),(0,1,0)), ((0,1,0),(1,0,0))]
def box(lo, hi, bone_of=lambda p: 0):
    """Closed box: 24 vertices (flat normals) and per-face index lists of 6."""
    centre = [(a + b) / 2 for a, b in zip(lo, hi)]; half = [(b - a) / 2 for a, b in zip(lo, hi)]
    verts, faces = [], []
    for u, v in FACES:
        n = (u[1]*v[2] - u[2]*v[1], u[2]*v[0] - u[0]*v[2], u[0]*v[1] - u[1]*v[0])
        base = len(verts)
        for su, sv in ((-1, -1), (1, -1), (1, 1), (-1, 1)):
            p = tuple(centre[k] + (n[k] + su*u[k] + sv*v[k]) * half[k] for k in range(3))
            verts.append((p, n, ((su + 1) / 2, (sv + 1) / 2), bone_of(p)))
        faces.append([base, base + 1, base + 2, base, base + 2, base + 3])
    return verts, faces

def shape(name, prop, parts):
    """parts: list of (box verts, faces, coating for the +z face, coating for the other faces)."""
    verts, surfaces = [], {}
    for part_verts, faces, front, rest in parts:
        offset = len(verts); verts += part_verts
        for i, face in enumerate(faces):
            surfaces.setdefault(front if i == 4 else rest, []).extend(k + offset for k in face)
    text(name); put("B", prop); put("i", len(verts)); put("i", len(surfaces))
    for p, n, uv, bone in verts:
        put("3f", *p); put("3f", *n); put("2f", *uv); put("4H", bone, 0, 0, 0); put("4f", 1, 0, 0, 0)
    for coating, indices in surfaces.items():
        put("i", coating); put("i", len(indices)); put(f"{len(indices)}i", *indices)

put("i", 3)
torso = box((-.22, .9, -.13), (.22, 1.6, .13), lambda p: 1 if p[1] < 1.2 else 2)
head = box((-.11, 1.62, -.11), (.11, 1.84, .11), lambda p: 3)
shape("Tailored kimono torso", 0, [(*torso, 0, 0), (*head, 2, 0)])
blade, grip = box((-.015, .36, -.004), (.015, 1.46, .004)), box((-.02, 0, -.015), (.02, .36, .015))
shape("Katana", 1, [(*blade, 1, 1), (*grip, 0, 0)])
saya = box((-.025, 0, -.02), (.025, .8, .02))
shape("Saya", 2, [(*saya, 0, 0)])

# Clips: name, frame count, katana sweep (+1 right, -1 left, 0 none).
clips = [("Lobby", 31, 0), ("LobbySelect", 31, 0), ("Walk", 25, 0)] + \
        [(f"Sprint{i}", 21, 0) for i in range(8)] + \
        [("Draw", 8, 1), ("BasicIn", 10, 0), ("BasicRight", 24, 1), ("BasicLeft", 24, -1),
         ("BasicOutLeft", 12, 0), ("BasicOutRight", 12, 0), ("Sheathe", 16, 0),
         ("CounterMiss", 96, 0), ("CounterHit", 70, 1), ("Ghost", 90, 1), ("UltIn", 16, 0),
         ("UltRight", 22, 1), ("UltLeft", 22, -1), ("UltFinal", 22, 1), ("UltOut", 12, 0), ("Death", 30, 0)]
hip = ((-.2, .95, .05), quat((1, 0, 0), -100))  # left hip, pointing back and slightly down
put("i", len(clips))
for name, frames, sweep in clips:
    text(name); put("i", frames)
    for f in range(frames):
        t = f / (frames - 1)
        for i, (_, _, position) in enumerate(bones):
            pose(position, quat((1, 0, 0) if i % 2 else (0, 1, 0), 4 * math.sin(2 * math.pi * t + i)))
        if sweep:
            pose((.3, 1.1, .3), mul(quat((0, 1, 0), sweep * (140 * t - 70)), quat((1, 0, 0), 90)))
        else:
            pose(*hip)
        pose(*hip)

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "blade.rig"), "wb") as f:
    f.write(out)
