# Writes small stand-ins for the segmentation networks, with the real ones' input and output names and shapes.
import onnx
from onnx import helper as h, TensorProto as T

F = T.FLOAT


def n(op, ins, out, **kw):
    # Named nodes: ONNX Runtime's fusions clash on unnamed ones.
    return h.make_node(op, ins, [out], out, **kw)


def c(name, dims, values, kind=F):
    return n("Constant", [], name, value=h.make_tensor(name, kind, dims, values))


def save(name, nodes, inputs, outputs):
    g = h.make_graph(nodes, name, [h.make_tensor_value_info(*i) for i in inputs],
                     [h.make_tensor_value_info(*o) for o in outputs])
    m = h.make_model(g, opset_imports=[h.make_opsetid("", 13)])
    onnx.checker.check_model(m)
    onnx.save(m, name + ".onnx")


# u2netp: the lack of red (white and red low, black high), raised by 5 so only its stretched map is right.
save("u2netp", [c("w", [1, 3, 1, 1], [-1, 0, 0]), c("b", [1], [5]), n("Conv", ["input.1", "w", "b"], "d0")],
     [("input.1", F, [1, 3, 320, 320])], [("d0", F, [1, 1, 320, 320])])

# MobileSAM encoder: the picture's mean, spread over the embedding's shape.
save("mobile_sam_image_encoder", [
    n("ReduceMean", ["input_image"], "m", keepdims=0), c("shape", [4], [1, 256, 64, 64], T.INT64),
    n("Expand", ["m", "shape"], "image_embeddings")],
    [("input_image", F, ["H", "W", 3])], [("image_embeddings", F, [1, 256, 64, 64])])

# MobileSAM decoder: discs of radius 100, 200 and 300 at the 1024 scale around the first point,
# positive inside, in the pixels of orig_im_size.
save("sam_mask_decoder_multi", [
    c("i0", [], [0], T.INT64), c("i1", [], [1], T.INT64), c("half", [], [0.5]), c("one", [], [1]),
    c("side", [], [1024]), c("r2", [1, 3, 1, 1], [1e4, 4e4, 9e4]), c("a0", [1], [0], T.INT64),
    c("a1", [1], [1], T.INT64), c("a01", [2], [0, 1], T.INT64), c("iou_predictions", [1, 3], [.7, .9, .8]),
    n("Gather", ["orig_im_size", "i0"], "h"), n("Gather", ["orig_im_size", "i1"], "w"),
    n("Max", ["h", "w"], "long"), n("Div", ["side", "long"], "s"),
    n("Gather", ["point_coords", "i0"], "p", axis=1),
    n("Gather", ["p", "i0"], "cx", axis=1), n("Gather", ["p", "i1"], "cy", axis=1),
    n("Range", ["half", "w", "one"], "xs"), n("Range", ["half", "h", "one"], "ys"),
    n("Mul", ["xs", "s"], "xs1"), n("Mul", ["ys", "s"], "ys1"),
    n("Sub", ["xs1", "cx"], "dx"), n("Sub", ["ys1", "cy"], "dy"),
    n("Mul", ["dx", "dx"], "dx2"), n("Mul", ["dy", "dy"], "dy2"),
    n("Unsqueeze", ["dx2", "a0"], "row"), n("Unsqueeze", ["dy2", "a1"], "col"),
    n("Add", ["row", "col"], "d2"), n("Unsqueeze", ["d2", "a01"], "d4"), n("Sub", ["r2", "d4"], "masks")],
    [("image_embeddings", F, [1, 256, 64, 64]), ("point_coords", F, [1, "N", 2]), ("point_labels", F, [1, "N"]),
     ("mask_input", F, [1, 1, 256, 256]), ("has_mask_input", F, [1]), ("orig_im_size", F, [2])],
    [("masks", F, [1, 3, "H", "W"]), ("iou_predictions", F, [1, 3])])
