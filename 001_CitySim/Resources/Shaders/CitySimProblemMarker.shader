Shader "CitySim/ProblemMarker" { SubShader { Pass { } } }
