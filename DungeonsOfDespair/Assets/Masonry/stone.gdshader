shader_type spatial;

// Masonry blend: age 0 shows the maintained textures, age 1 the neglected ones.

uniform sampler2D clean_color : source_color;
uniform sampler2D aged_color : source_color;
uniform sampler2D clean_normal : hint_normal;
uniform sampler2D aged_normal : hint_normal;
uniform float age : hint_range(0.0, 1.0) = 0.0;

void fragment() {
	ALBEDO = mix(texture(clean_color, UV), texture(aged_color, UV), age).rgb;
	NORMAL_MAP = mix(texture(clean_normal, UV), texture(aged_normal, UV), age).rgb;
}
